/*
 * Status codes that AF_IAFPenUpdaterReport.onStatus reports with a progress value. Codes run from
 * 1 to 30 and 6 has no member. Members 19–23 carry the WriteOTA prefix and members 24–30 the
 * UpdateFW prefix. Casting an unlisted number yields an unnamed value.
 */
namespace evvoria
{
    public enum AFOTAUpdaterStatus
    {
        // updater
        FileSizeIllegal = 1,
        WriteOTAReady = 2,
        WriteOTAReport = 3,
        StatusErr = 4,
        WriteOTADone = 5,
        FWWriteReport = 7,
        StatusUnknown = 8,
        StatusPktFormatErr = 9,
        StatusNoSpace = 10,
        StatusBatLowErr = 11,
        StatusErrorModeErr = 12,
        StatusOTARangeErr = 13,
        StatusOTASeqErr = 14,
        StatusOTAFileIllegalErr = 15,
        StatusFlashWriteErr = 16,
        WokringModeChanged = 17,
        StatusErrorWritePageTimeout = 18,

        StatusWriteOTAPktFormatErr = 19,
        StatusWriteOTANoSpace = 20,
        StatusWriteOTABatLowErr = 21,
        StatusWriteOTAModeErr = 22,
        StatusWriteOTAUnknown = 23,
        StatusUpdateFWPktFormatErr = 24,
        StatusUpdateFWNoSpace = 25,
        StatusUpdateFWBatLowErr = 26,
        StatusUpdateFWModeErr = 27,
        StatusUpdateFWOTARangeErr = 28,
        StatusUpdateFWOTAFileIllegalErr = 29,
        StatusUpdateFWUnknown = 30,
    };
}
