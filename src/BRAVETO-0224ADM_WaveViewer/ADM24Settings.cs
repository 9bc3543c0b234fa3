/*
 * Plain settings bag that ADM24 reads when it programs clock, trigger and sampling; enum values
 * are cast to byte for the driver, and CycleLength sets how many samples each GetWave returns.
 */
using System;

namespace SyvaRex {
    public class ADM24Settings {
        public int CycleLength { get; set; }  // 200〜
        public UInt32 PretriggerLength { get; set; }
        public TriggerSelect TriggerSelect { get; set; }
        public TriggerCh TriggerChSelect { get; set; }
        public OperationMode OperationMode { get; set; }
        public FetchedChannel FetchedChannel { get; set; }
        public ClockSource ClockSource { get; set; }
        public UInt32 ClockDivisionRatio { get; set; }
        public byte Filter { get; set; }
        public int ThresholdLevel { get; set; }
        public int ThresholdDeadZone { get; set; }
    }
}
