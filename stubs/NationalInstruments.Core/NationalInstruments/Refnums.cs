// Stand-in for the outside framework's refnum and tag kinds.

namespace NationalInstruments
{
    /// <summary>The kinds of refnums (references) the engine knows, numbered like the engine's refnum flavors where it has one.</summary>
    public enum RefnumKind
    {
        /// <summary>An unused refnum kind (plain tags use it).</summary>
        Unused1Refnum = 0,

        /// <summary>A generic refnum.</summary>
        GenericRefnum = 1,

        /// <summary>An automation refnum.</summary>
        AutoRefnum = 2,

        /// <summary>A byte stream file refnum.</summary>
        ByteStreamRefnum = 3,

        /// <summary>A datalog file refnum.</summary>
        DataLogRefnum = 4,

        /// <summary>A device refnum.</summary>
        DeviceRefnum = 5,

        /// <summary>An occurrence refnum.</summary>
        OccurRefnum = 6,

        /// <summary>A TCP network connection refnum.</summary>
        TcpNetConnRefnum = 7,

        /// <summary>A UDP network connection refnum.</summary>
        UdpNetConnRefnum = 8,

        /// <summary>An IrDA network connection refnum.</summary>
        IrdaNetConnRefnum = 9,

        /// <summary>A menu refnum.</summary>
        MenuRefnum = 10,

        /// <summary>A queue refnum.</summary>
        QueueRefnum = 11,

        /// <summary>A notifier refnum.</summary>
        NotifierRefnum = 12,

        /// <summary>A DataSocket refnum.</summary>
        DataSocketRefnum = 13,

        /// <summary>A VISA refnum.</summary>
        VisaRefnum = 14,

        /// <summary>An old-style VISA refnum.</summary>
        OldVisaRefnum = 15,

        /// <summary>An IVI refnum.</summary>
        IviRefnum = 16,

        /// <summary>An old-style IVI refnum.</summary>
        OldIviRefnum = 17,

        /// <summary>A DAQmx refnum.</summary>
        DaqMxRefnum = 18,

        /// <summary>A refnum to an object of a built-in class.</summary>
        GenClassRefnum = 19,

        /// <summary>A tag of a built-in class.</summary>
        GenClassTag = 20,

        /// <summary>A tag refnum of a built-in class (a tag flattened with its data).</summary>
        GenClassTagRefnum = 21,

        /// <summary>A refnum to an object of the engine itself (application, VI, control...).</summary>
        LVObjRefnum = 22,

        /// <summary>A global (named) tag.</summary>
        Global = 100,
    }

    /// <summary>The kinds of plain tags; the number is what the engine's type text carries.</summary>
    public enum TagType
    {
        /// <summary>A tag naming a C++ class object, held as a 32-bit value.</summary>
        CppClassObjectI32 = 1,
    }
}
