// Stand-in for the host's accounting data library: the job data that the device logic hands to
// the accounting service.
using System.Collections.Generic;

namespace Ixvera.IFace.Accountsettings
{
    public enum JobTypes { UNSPECIFIED, PRINT, BROCHURE, SYSTEM, COPY, SCAN, SCAN2MBX, MBXCOPY }

    public enum ResultTypes { NA, PROCESSED, ABORT, STOPPED, DELETED }

    /// <summary>
    /// A device date and time; all fields zero means no date or no time.
    /// </summary>
    public class DateTime
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
    }

    public class SubmitterInfo
    {
    }

    public class Media
    {
        public int? NofSimplex { get; set; }
        public int? NofDuplex { get; set; }
        public string Format { get; set; }
        public string Type { get; set; }
        public string TypeId { get; set; }
        public int? Weight { get; set; }
        public string Color { get; set; }
        public string Name { get; set; }
        public int? CycleLength { get; set; }
        public bool? IsInsert { get; set; }
        public bool? IsTab { get; set; }
        public int? PunchCount { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }

    public class AccountingStruct
    {
        public string DocumentId { get; set; }
        public string JobId { get; set; }
        public JobTypes? JobType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime ReadyTime { get; set; }
        public DateTime ReceptionTime { get; set; }
        public int? ActiveTimeSeconds { get; set; }
        public int? IdleTimeSeconds { get; set; }
        public ResultTypes? Result { get; set; }
        public string UserName { get; set; }
        public string JobName { get; set; }
        public string AccountId { get; set; }
        public string CostCentre { get; set; }
        public string Custom { get; set; }
        public string JobAddressee { get; set; }
        public string OperatorName { get; set; }
        public string OperatorNote { get; set; }
        public string OutputDestination { get; set; }
        public string PrintMode { get; set; }
        public int? NofCopiesRequested { get; set; }
        public int? NofFinishedSets { get; set; }
        public int? NofBinds { get; set; }
        public int? NofBooklets { get; set; }
        public int? NofCreases { get; set; }
        public int? NofFolds { get; set; }
        public int? NofPunches { get; set; }
        public int? NofSingleStaples { get; set; }
        public int? NofDoubleStaples { get; set; }
        public int? NofPrintedA4Bw { get; set; }
        public int? NofPrintedA4C { get; set; }
        public int? NofPrintedA4Micr { get; set; }
        public int? NofPrintedA3Bw { get; set; }
        public int? NofPrintedA3C { get; set; }
        public int? NofPrintedA3Micr { get; set; }
        public int? NofPrintedXlBw { get; set; }
        public int? NofPrintedXlC { get; set; }
        public int? NofPrintedXlMicr { get; set; }
        public int? NofScanA4 { get; set; }
        public int? NofScanA3 { get; set; }
        public int? TonerBlackMg { get; set; }
        public int? TonerColorMg { get; set; }
        public int? InkBlack { get; set; }
        public int? InkMicr { get; set; }
        public int? InkColorBlack { get; set; }
        public int? InkColorCyan { get; set; }
        public int? InkColorMagenta { get; set; }
        public int? InkColorYellow { get; set; }
        public int? ColorGrip { get; set; }
        public int? PrintedArea { get; set; }
        public int? SurfaceAreaBlack { get; set; }
        public int? SurfaceAreaColor { get; set; }
        public int? PageLengthBlack { get; set; }
        public int? PageLengthColor { get; set; }
        public List<Media> Media { get; set; } = new List<Media>();
    }
}
