/*
 * Extension method that copies one device calibration result into the logbook model. It converts
 * the end time to a Unix timestamp and copies name, type, result, polarity and the check-only flag
 * unchanged; TNGEventLogic calls it once per session result.
 */
using System;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.AgentApi.InstrumentsApi
{
  public static  class TngCalibrationResultMapper
    {
        public static CalibrationResult ToCalibrationResult(this  TngCalibrationResult calTngCalibrationResult)
        {
            return new CalibrationResult()
            {
                DisplayName = calTngCalibrationResult.Name,
                TimeEnd = UnixTimeUtil.DateTimeToUnixTimeStamp(calTngCalibrationResult.TimeEnd),
                Type = calTngCalibrationResult.Type,
                Result = calTngCalibrationResult.Result,
                Polarity = calTngCalibrationResult.Polarity,
                IsCheckOnly = calTngCalibrationResult.IsCheckOnly
            };
        }
    }
}
