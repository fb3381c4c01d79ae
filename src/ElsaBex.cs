/*
 * Drives a serial link to a device and keeps the latest device parameters it reports. OpenPort
 * configures and opens the SerialPort, then queues a protocol-version read. The owner must then
 * call HandleCom repeatedly: each call lets the Uart transmit and receive, raises NewLog for text
 * outside frames, and passes complete frames to ProcessMessage. ProcessMessage stores reply values
 * in the read-only properties and raises the matching events. A matching version reply sets
 * connected and requests the other parameters. The setters queue write frames that ask for
 * acknowledgement, and WircInfo and WircRadioInfo decode reply payloads.
 */
using System;
using System.IO.Ports;

namespace ElsaBex
{
   /// <summary>
   /// Each member's ordinal indexes paramIdTbl, so members must keep the same order as that table;
   /// a member without a matching table entry makes readParameter throw IndexOutOfRangeException.
   /// </summary>
   public enum WircParameters
   {
      Info,
      RadioInfo,
      Power,
      BuzzerCtrl,
      InputLockTime,
      RadioChn,
   };

public class WircCom
   {
      /// <summary>
      /// Maps a WircParameters ordinal to the parameter id sent in the frame, e.g.
      /// WircParameters.Power (2) selects COM_PARAMID_POWER_STATUS (0x04); it may use constants
      /// declared below because they are compile-time constants.
      /// </summary>
      static public readonly byte[] paramIdTbl = 
      {
         COM_PARAMID_DEVICE_INFO,
         COM_PARAMID_RADIO_INFO,
         COM_PARAMID_POWER_STATUS,
         COM_PARAMID_BUZZER_CTRL,
         COM_PARAMID_INPUT_LOCKTIME,
         COM_PARAMID_RADIO_CHANNEL
      };

      /// <summary>
      /// Becomes true only when the device answers the protocol-version read with the expected
      /// version; ClosePort sets it back to false.
      /// </summary>
      public bool connected { get; private set; }
      public WircInfo deviceInfo { get; private set; }
      public WircRadioInfo radioInfo { get; private set; }
      /// <summary>
      /// Bit set of the PWR_STS_*_FLAG values, copied raw from the power-status reply.
      /// </summary>
      public byte paramPwrSts { get; private set; }
      public byte paramPwrSoc { get; private set; }
      public UInt16 paramInputLockTime { get; private set; }

      public bool paramBuzzerOn { get; private set; }

      public byte paramRadioChn { get; private set; }


      /// <summary>
      /// Version the device must report in its protocol-version reply; any other value makes
      /// ProcessMessage close the port.
      /// </summary>
      private const byte COM_ALVATEC_PROTOCOL_VERSION = 1;

      public byte RADIO_LOC_EUROPE = 0;
      public byte RADIO_LOC_US = 1;
      public byte RADIO_LOC_INDIA = 2;
      public byte RADIO_LOC_JAPAN = 3;

      /// <summary>
      /// Placed in a frame's Header[1] to request acknowledgement; the Uart keeps such frames and
      /// resends them until an acknowledgement for their slot arrives.
      /// </summary>
      public const byte COM_ALVATEC_SIGNAL_ACK_REQ = 0x01;


      private const byte COM_ALVATEC_MSGID_PARAM_WR = 0x02;
      private const byte COM_ALVATEC_MSGID_PARAM_RD = 0x03;
      private const byte COM_ALVATEC_MSGID_PARAM = 0x04;
      private const byte COM_ALVATEC_MSGID_FS = 0x05;
      private const byte COM_ALVATEC_MSGID_RADIO_TEST = 0x84;

      private const byte COM_PARAMID_ALVATEC_PROTOCOL_VERSION = 0x01;
      private const byte COM_PARAMID_DEVICE_INFO = 0x02;
      private const byte COM_PARAMID_DEVICE_STATUS = 0x03;
      private const byte COM_PARAMID_POWER_STATUS = 0x04;
      private const byte COM_PARAMID_RADIO_INFO = 0x05;
      private const byte COM_PARAMID_INPUT_LOCKTIME = 0x0A;
      private const byte COM_PARAMID_BUZZER_CTRL = 0x0B;
      private const byte COM_PARAMID_RADIO_CHANNEL = 0x0C;


      private const byte COM_FSID_WRITE_SETTINGS = 0x0A;
      private const byte COM_FSID_SET_RADIO_BAND = 0x0B;
      private const byte COM_FSID_SET_FREQU_OFFSET = 0x0C;

      private const UInt16 FLASH_PRG_CODE = 0x4321;
      private ZalveVia.Uart wircUart;
      private SerialPort serialPort;

      public const byte PWR_STS_POWER_ON_FLAG = 0x1;
      public const byte PWR_STS_USB_POWER_FLAG = 0x2;
      public const byte PWR_STS_BATT_CHARGING_FLAG = 0x4;
      public const byte PWR_STS_BATT_CHARGED_FLAG = 0x8;
      public const byte PWR_STS_BATT_CHARGE500_FLAG = 0x10;

      //----------------------------------------------------------------------
      // Events
      public event Action NewConnectionSts;
      protected virtual void NewConnectionStatus()
      {
         NewConnectionSts?.Invoke();
      }
      /// <summary>
      /// Raised after a reply has been stored in its property; the argument names the property that
      /// changed.
      /// </summary>
      public event EventHandler<WircParameters> NewParameters;
      protected virtual void NewParametersReceived( WircParameters paramNb )
      {
         NewParameters?.Invoke(this, paramNb);
      }
      /// <summary>
      /// Carries bytes received outside protocol frames as text, at most once per HandleCom call.
      /// </summary>
      public event EventHandler<string> NewLog;
      protected virtual void NewLogReceived(string  str)
      {
         NewLog?.Invoke(this, str);
      }
      public event EventHandler<string> RadioTestEvent;
      protected virtual void wircRadioTestEventReceived(string str)
      {
         RadioTestEvent?.Invoke(this, str);
      }

      public WircCom(SerialPort sPort)
      {
         serialPort = sPort;
         connected = false;
         wircUart = new ZalveVia.Uart(this.serialPort);
      }

      /// <summary>
      /// Returns 0 once the port is open and the version read is queued, -1 when both open attempts
      /// fail, and -2 for an empty name; 0 does not mean connected, which only follows later from
      /// HandleCom.
      /// </summary>
      public int OpenPort(string portName, int speed, bool reset)
      {
         if (portName != "")
         {
            // Names longer than four characters lose one trailing non-digit, e.g. "COM10x" becomes
            // "COM10"; shorter names and names ending in a digit pass unchanged.
            if (portName.Length > 4)
            {
               char[] chars = portName.ToCharArray();

               if (chars[(portName.Length - 1)] > '9' || chars[(portName.Length - 1)] < '0')
               {
                  portName = portName.Substring(0, (portName.Length - 1));
               }
            }
            // Clears the Uart's queues and sequence state so nothing from an earlier session is
            // sent or delivered on the new connection.
            wircUart.Reset();
            serialPort.WriteTimeout = 1000;
            serialPort.ReadTimeout = 10;
            serialPort.PortName = portName;
            serialPort.BaudRate = speed;
            serialPort.RtsEnable = true;
            serialPort.NewLine = "\r\n";
            // The reset flag only decides the DTR level while the port is open.
            if (reset)
            {
               serialPort.DtrEnable = true;
            }
            else 
            { 
               serialPort.DtrEnable = false; 
            }

            try
            {
               serialPort.Open();
               ReadParameter(COM_PARAMID_ALVATEC_PROTOCOL_VERSION);
               return (0); //no errors

            }
            catch
            {
               // A failed first attempt closes the port if it did open, so the single retry below
               // starts from a closed port.
               if (serialPort.IsOpen)
               {
                  serialPort.Close();
               }
            }

            try
            {
               serialPort.Open();
               ReadParameter(COM_PARAMID_ALVATEC_PROTOCOL_VERSION);
               return (0); //no errors
            }
            catch
            {
               return (-1);//error
            }
         }
         else
         {
            return (-2); //no Portname to access
         }
      }
      /// <summary>
      /// Exceptions from Close are ignored; the flag is cleared and NewConnectionSts is raised on
      /// every call, even when the port was already closed.
      /// </summary>
      public void ClosePort()
      {
         try
         {
            if (serialPort.IsOpen)
            {
               serialPort.Close();
            }

         }
         catch
         {
         }
         connected = false;
         NewConnectionStatus();
      }

      /// <summary>
      /// Each call sends queued frames, counts the resend timeout down once, reads all waiting
      /// bytes and dispatches complete frames. Returns 0 when the port is closed or all went well,
      /// otherwise the Uart's error code after closing the port.
      /// </summary>
      public int HandleCom()
      {
         int err = 0;
         if (serialPort.IsOpen)
         {
            err = wircUart.TxHandle();
            if (err != 0) goto Error;
            err = wircUart.RxHandle();
            if (err != 0) goto Error;

            if (wircUart.inBufferLen > 0)
            {
               NewLogReceived(new string(wircUart.inBuffer, 0, wircUart.inBufferLen));
            }

            // Acknowledgements that carry reply data are dispatched before ordinary frames
            // received in the same call.
            while (wircUart.RxAckFrameToRead > 0)
            {
               ProcessMessage(wircUart.ReadAckFrameWithData());
            }

            while (wircUart.RxFrameToRead > 0)
            {
               ProcessMessage(wircUart.ReadFrame());
            }
         }
         return err;

         Error:
            ClosePort();
            return err;
      }

      private void SendMessage(byte messageId)
      {
         ZalveVia.Frame frame = new ZalveVia.Frame();
         frame.Data[0] = messageId;
         frame.Data[1] = 0;
         frame.Length = 0;
         wircUart.addFrameToTheSendingQueue(frame);
      }

      /// <summary>
      /// Queues a two-byte read request with an acknowledgement request; the answer reaches
      /// ProcessMessage as a MSGID_PARAM message, either in an ordinary frame or inside the
      /// acknowledgement.
      /// </summary>
      private void ReadParameter(byte paramId)
      {
         ZalveVia.Frame frame = new ZalveVia.Frame();
         frame.Data[0] = COM_ALVATEC_MSGID_PARAM_RD;
         frame.Data[1] = paramId;
         frame.Length = 2;
         frame.Header[1] = COM_ALVATEC_SIGNAL_ACK_REQ;
         wircUart.addFrameToTheSendingQueue(frame);
      }

      /// <summary>
      /// Data[0] selects the message type and, for parameter replies, Data[1] the parameter, whose
      /// value starts at Data[2]; unknown ids are ignored without an event.
      /// </summary>
      private void ProcessMessage(ZalveVia.Frame frame)
      {
         switch (frame.Data[0])
         {
            case COM_ALVATEC_MSGID_PARAM:
               switch (frame.Data[1])
               {
                  case COM_PARAMID_ALVATEC_PROTOCOL_VERSION:
                     if (frame.Data[2] == COM_ALVATEC_PROTOCOL_VERSION)
                     {

                        // Only the first matching version reply connects and requests the
                        // parameters, so later replies trigger no further reload.
                        if (!connected)
                        {
                           connected = true;
                           ReloadParameters();
                           NewConnectionStatus();
                        }
                     }
                     else
                     {
                        ClosePort();
                     }
                     break;
                  
                  case COM_PARAMID_DEVICE_INFO:
                     deviceInfo = new WircInfo(frame); 
                     NewParametersReceived(WircParameters.Info);
                     break;

                  case COM_PARAMID_RADIO_INFO:
                     radioInfo = new WircRadioInfo(frame);
                     NewParametersReceived(WircParameters.RadioInfo);
                     break;

                  case COM_PARAMID_POWER_STATUS:
                     paramPwrSts = frame.Data[2];
                     paramPwrSoc = frame.Data[3];
                     NewParametersReceived(WircParameters.Power);
                     break;

                  case COM_PARAMID_BUZZER_CTRL:
                     if (frame.Data[2] != 0)
                     {
                        paramBuzzerOn = true;
                     }
                     else
                     {
                        paramBuzzerOn = false;
                     }
                     NewParametersReceived(WircParameters.BuzzerCtrl);
                     break;

                  case COM_PARAMID_INPUT_LOCKTIME:
                     // Read in host byte order from Data[2..3]; on a little-endian host this
                     // matches the low-byte-first order setInputLockTime writes, e.g. bytes 0xE8
                     // 0x03 give 1000.
                     paramInputLockTime = BitConverter.ToUInt16(frame.Data, 2);
                     NewParametersReceived(WircParameters.InputLockTime);
                     break;
                  case COM_PARAMID_RADIO_CHANNEL:
                     paramRadioChn = frame.Data[2];
                     NewParametersReceived(WircParameters.RadioChn);
                     break;

               }
               break;

            case COM_ALVATEC_MSGID_RADIO_TEST:
               // Formats Data[4] and the 16-bit value at Data[2..3], e.g. Data[2]=0x34,
               // Data[3]=0x12, Data[4]=7 gives "7 4660" on a little-endian host.
               wircRadioTestEventReceived(string.Format("{0} {1}\r\n", frame.Data[4], BitConverter.ToUInt16(frame.Data, 2)));
               break;
         }
      }
      public void readParameter(WircParameters param )
      {
         ReadParameter(paramIdTbl[(byte)param]);
      }
      /// <summary>
      /// Queues a one-byte write of 1 or 0; paramBuzzerOn changes only when a buzzer reply is later
      /// processed.
      /// </summary>
      public void setBuzzerCtrl( bool buzzerOn )
      {
         ZalveVia.Frame frame = new ZalveVia.Frame();
         frame.Data[0] = COM_ALVATEC_MSGID_PARAM_WR;
         frame.Data[1] = COM_PARAMID_BUZZER_CTRL;
         frame.Data[2] = (byte)(buzzerOn ? 1 : 0);
         frame.Length = 3;
         frame.Header[1] = COM_ALVATEC_SIGNAL_ACK_REQ;
         wircUart.addFrameToTheSendingQueue(frame);
      }

      /// <summary>
      /// Sends the value low byte first, e.g. 1000 (0x03E8) as 0xE8 then 0x03.
      /// </summary>
      public void setInputLockTime(UInt16 lockTime)
      {
         ZalveVia.Frame frame = new ZalveVia.Frame();
         frame.Data[0] = COM_ALVATEC_MSGID_PARAM_WR;
         frame.Data[1] = COM_PARAMID_INPUT_LOCKTIME;
         frame.Data[2] = (byte)(lockTime);
         frame.Data[3] = (byte)(lockTime >> 8);
         frame.Length = 4;
         frame.Header[1] = COM_ALVATEC_SIGNAL_ACK_REQ;
         wircUart.addFrameToTheSendingQueue(frame);
      }

      /// <summary>
      /// Queues reads for five parameters in enum order; the radio channel is not among them and
      /// needs its own readParameter call.
      /// </summary>
      public void ReloadParameters()
      {
         readParameter(WircParameters.Info);
         readParameter(WircParameters.RadioInfo);
         readParameter(WircParameters.Power);
         readParameter(WircParameters.BuzzerCtrl);
         readParameter(WircParameters.InputLockTime);
      }
   }

   /// <summary>
   /// Decodes a device-info reply: Data[2] is the hardware version, Data[3..4] the firmware version
   /// and Data[5..8] the serial number, the multi-byte values in host byte order.
   /// </summary>
   public class WircInfo
   {
      public byte hwVersion { get; private set; }
      public UInt16 fwVersion { get; private set; }
      public UInt32 serialNumber { get; private set; }

      public WircInfo(ZalveVia.Frame frame)
      {
         hwVersion = frame.Data[2];
         fwVersion = BitConverter.ToUInt16(frame.Data, 3);
         serialNumber = BitConverter.ToUInt32(frame.Data, 5);
      }
   }

   /// <summary>
   /// Decodes a radio-info reply: Data[2] holds the location, comparable with WircCom's RADIO_LOC_*
   /// values, and Data[3..4] a signed offset in host byte order.
   /// </summary>
   public class WircRadioInfo
   {
      public byte radioLoc { get; private set; }
      public Int16 frequOffset { get; private set; }

      public WircRadioInfo(ZalveVia.Frame frame)
      {
         radioLoc = frame.Data[2];
         frequOffset = BitConverter.ToInt16(frame.Data, 3);
      }
   }


}
