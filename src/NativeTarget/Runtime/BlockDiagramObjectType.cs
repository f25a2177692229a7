using NationalInstruments.ExecutionFramework;

namespace NationalInstruments.NativeTarget.Runtime
{
    ///<summary>Objects defined in a block diagram.</summary>
    public enum BlockDiagramObjectType
    {
        ///<summary>Node (signals are inputs or output to nodes).</summary>
        Node = 0,

        ///<summary>Signals (signals represent connections between nodes, wires).</summary>
        Signal = 1,

        ///<summary>Unknown Type.</summary>
        Unknown
    }
}
