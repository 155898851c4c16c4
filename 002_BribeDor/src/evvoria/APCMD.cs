/*
 * Holds a command type, starting at zero, and a MAC string, both private.
 */
namespace evvoria
{
    class APCMD
    {
        int apcmdtype = 0;
        string mac;
    }
}
