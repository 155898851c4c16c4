/*
 * Small integer constants: 0 is ANY and 1 to 3 are CUSID-prefixed codes.
 */
namespace evvoria
{
    public enum BribeDorSDKConstant
    {
        ANY = 0,
        CUSID_TY = 1,
        CUSID_RY = 2,
        CUSID_WPS = 3,
    }
}
