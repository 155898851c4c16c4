/*
 * Status codes that IDataUpdater.reportStatus delivers with a progress value. Codes 1 and 7
 * through 30 match AFOTAUpdaterStatus in both name and number, so those values convert between the
 * two by cast. Codes 2, 3 and 5 carry different names, and 4 and 6 have no member here.
 */
namespace evvoria
{
    public enum BLEDataSessionStatus
    {
        FileSizeIllegal = 1,
        AfterSetURL = 2,
        Transfering = 3,
        BlocksWriteDone = 5,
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
