/*
 * Groups a name prefix with lists of service, read-characteristic and write-characteristic
 * strings; it has no behavior of its own.
 */
using System.Collections.Generic;

namespace BribeDor
{
    class AFPeripheralSetting
    {
        public string namePrefix;
        public List<string> serviceUUID;
        public List<string> readCharacteristic;
        public List<string> writeCharacteristic;

    }
}
