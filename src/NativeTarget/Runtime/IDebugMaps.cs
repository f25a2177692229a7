using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Interface to the Debug Maps.</summary>
    public interface IDebugMaps
    {
        ///<summary>Get the type of a diagram object given its identifier.</summary> 
        ///<returns>Type of diagram object.</returns>
        ///<param name="identifier">The identifier which references a diagram object.</param>   
        BlockDiagramObjectType GetBlockDiagramObjectType(string identifier);

        /// <summary>
        ///     Get the Debug Index from the Nodes Before Debug Map.
        /// </summary>
        /// <returns>DebugIndex is the index into this map that specifies when a node is before it executes.</returns>
        /// <param name="identifier">The identifier which references a node.</param>        
        DebugIndex GetNodeBeforeDebugIndex(string identifier);

        /// <summary>
        ///     Get the Debug Index from the Nodes After Debug Map.
        /// </summary>
        /// <returns>DebugIndex is the index into this array that specifies when a node is after it executes.</returns>
        /// <param name="identifier">The identifier which references a node.</param>        
        DebugIndex GetNodeAfterDebugIndex(string identifier);

        /// <summary> Get the Debug Index from the Single Stepping Breakpoint Map given a signal identifier. </summary>
        /// <returns>DebugIndex is the index into this map that specifies when a signal on wire.</returns>
        /// <param name="identifier">The identifier which references a signal.</param>
        DebugIndex GetSignalDebugIndex(string identifier);

        /// <summary> Get the Signal index. </summary>
        /// <returns>SignalIndex is the index into the runtime data.</returns>
        /// <param name="identifier">The identifier which references a signal.</param>
        SignalIndex GetSignalIndex(string identifier);

        ///<summary> Get the Breaking object's identifier given the debug index.</summary>
        ///<returns>Identifier of the references debug index.</returns>
        ///<param name="debugIndex">debugIndex used for look up.</param>
        ///<param name="breakObjectType">Type can be either a node or a wire.</param>
        string GetBreakingIdentifier(DebugIndex debugIndex, NationalInstruments.ExecutionFramework.BreakObjectType breakObjectType);

        ///<summary> Get probe and higlighting identifier given the SignalIndex.</summary> 
        ///<returns>Probe and highlighting identifier.</returns>
        ///<param name="signalIndex">The SignalIndex to get identifier for.</param>
        string GetProbeAndHighlightingIdentifier(SignalIndex signalIndex);
        
        ///<summary> Get the input Signal Indexes for a given node. </summary>
        ///<returns>Enumerable collection of SignalIndex that are inputs to a node.</returns>
        ///<param name="nodeDebugIndex">The identifier of the node to get signal indexes from.</param>
        IReadOnlyList<SignalIndex> GetNodeInputSignalIndexes(DebugIndex nodeDebugIndex);   

        ///<summary> Get the Debug object's identifier before or after the given node.</summary>
        ///<returns>Identifier of the node either before or after the given node.</returns>
        ///<param name="identifier">Identifier of the node.</param>      
        string GetPrecedentNodeIdentifier(string identifier);
    }
}
