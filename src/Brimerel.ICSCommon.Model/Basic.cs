namespace Brimerel.ICSCommon.Model.Basic
{
    /// <summary>One result of an instrument calibration/check session (logbook detail).</summary>
    public class CalibrationResult
    {
        public string DisplayName { get; set; }

        public long TimeEnd { get; set; }

        public string Type { get; set; }

        public string Result { get; set; }

        public string Polarity { get; set; }

        public bool IsCheckOnly { get; set; }
    }

    /// <summary>Kind of calibration session; the names are the TNG session types.</summary>
    public enum CalibrationCategory
    {
        Unknown = 0,
        Calibration,
        MassCalibration,
        MassCheck,
        Tune,
        AutoTune,
        Check,
        Evaluation,
        SystemEvaluation,
        SystemCheck,
        Cleaning,
        Maintenance
    }
}
