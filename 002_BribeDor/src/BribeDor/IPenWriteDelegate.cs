/*
 * Four callback contracts: sending bytes to a pen named by a MAC string, reporting update status
 * and progress for a 64-bit id, delivering pen events with an untyped payload object, and passing
 * port messages as JSON text.
 */
using BribeDor.Public;
using System;

namespace BribeDor
{
    public interface AF_IPenWriteDelegate
    {
        void onWriteToPen(String mac , byte[] data, int len);
    } // end of IPenWriteDelegate

    public interface AF_IAFPenUpdaterReport
    {
        void onStatus(UInt64 id, evvoria.AFOTAUpdaterStatus status, int progress);
    }

    public interface AF_IPenEvent
    {
        void OnReceivedMessage(String id, BribeDor.Public.AFE_EVENT_TYPE eventType, object eventObj);
    }

    public interface AF_IPortMsg
    {
        void OnReceivedPortMessage(String id, AFPortMsgType msgType, String jsonString);
    }

   
} // end of namepace
