/*
 * Declares byte-sized enums for input type, operation mode, fetched channel and trigger settings;
 * no member has an explicit value, so each is numbered from zero in declaration order.
 */
namespace SyvaRex {
    public enum InputType : byte{
        Bipolar,
        Unipolar,
    }

    public enum OperationMode : byte{
        Continuance,
        Trigger,
    }

    public enum FetchedChannel : byte{
        Both,
        OnlyCH1,
        OnlyCH2
    }

    public enum Triggermode : byte{
        External,
        Rising,
        Falling,
        Software
    }

    /// <summary>
    /// The seven members take values 0 to 6, so reordering or inserting one renumbers every member
    /// after it.
    /// </summary>
    public enum TriggerSelect : byte{
        AnUpEdge,
        AnDwnEdge,
        AnWinOn,
        AnWinOff,
        DigUp,
        DigDwn,
        Soft
    }

    public enum TriggerCh : byte{
        ch1,
        ch2
    }
}
