/*
 * Runs a framed, acknowledged protocol over a SerialPort. Outgoing frames wait in a 32-slot ring
 * whose slot index becomes the frame's sequence number. TxHandle escapes and checksums them and
 * keeps those that request acknowledgement until ackReceived releases them; resendFrames rewinds
 * the send pointer after a timeout. RxHandle parses incoming bytes with a state machine, collects
 * text outside frames in inBuffer, and hands checksummed frames to eof. eof routes
 * acknowledgements to ackReceived and queues data frames, acknowledging numbered ones. The owner
 * drives both handlers by repeated calls, then drains ReadAckFrameWithData and ReadFrame.
 */
using System.IO.Ports;

namespace ZalveVia
{
   /// <summary>
   /// Header[0] carries the sequence number and Header[1] the signal flags; Data holds up to 32
   /// payload bytes of which Length are used, and a Length of 0 keeps a frame out of the send
   /// queue.
   /// </summary>
   public class Frame
   {
      public byte[] Data;
      public byte[] Header;
      public byte Length;

      public Frame()
      {
         Data = new byte[32];
         Header = new byte[2];
         Length = 0;
      }
   }

  public class Uart
   {
      /// <summary>
      /// DLE STX opens a frame, DLE ETX closes it, and a DLE inside the header or data is sent
      /// twice.
      /// </summary>
      private const byte _STX = 0x02;
      private const byte _ETX = 0x03;
      private const byte _DLE = 0x10;

      /// <summary>
      /// A slot moves from TO_SEND or TO_RESEND to WAIT_FOR_ACK when sent, to WAIT_FOR_RELEASE when
      /// acknowledged, and to FREE when released in order.
      /// </summary>
      private const byte STS_FRAME_FREE = 0;
      private const byte STS_FRAME_TO_SEND = 1;
      private const byte STS_FRAME_TO_RESEND = 2;
      private const byte STS_FRAME_WAIT_FOR_ACK = 3;
      private const byte STS_FRAME_WAIT_FOR_RELEASE = 4;

      /// <summary>
      /// Must stay a power of two, because ring pointers wrap by masking with BUFFER_SIZE - 1.
      /// </summary>
      private const byte BUFFER_SIZE = 32;
      /// <summary>
      /// Counted in TxHandle calls, not in time: ten calls without a new acknowledgement trigger a
      /// resend round.
      /// </summary>
      private const byte TX_TIMEOUT_VALUE = 10;

      private const byte COM_ALVATEC_DATA_MAX_LENGTH = 32;
      private const byte COM_ALVATEC_SIGNAL_ACK_REQ = 0x01;
      /// <summary>
      /// Flag bits in Header[1]: ACK marks an acknowledgement, WDATA marks one that carries reply
      /// data.
      /// </summary>
      private const byte COM_ALVATEC_SIGNAL_ACK = 0x10;
      private const byte COM_ALVATEC_SIGNAL_WDATA = 0x20;
      private const byte COM_ALVATEC_SIGNAL_REJECTED = 0x40;

      /// <summary>
      /// Holds the bytes seen outside frames during the latest RxHandle call, at most 1023
      /// characters and null-terminated.
      /// </summary>
      public char [] inBuffer;
      public int inBufferLen;

      private SerialPort serialPort;

      private Frame [] txBuffer;
      //frame to send status: 0 - Free, 1 - To be sent, 2 - To be resent, 3 - Waiting For ACK, 4 - Release
      private int[] txStatus;
      /// <summary>
      /// txWrPtr is the next free slot, txRdPtr the next slot to transmit and txRdBasePtr the
      /// oldest slot not yet released; slots from base up to the read pointer are in flight.
      /// </summary>
      private int txWrPtr;
      private int txRdPtr;
      private int txRdBasePtr;
      /// <summary>
      /// Counts slots from txRdBasePtr up to txWrPtr; addFrameToTheSendingQueue refuses new frames
      /// at 31.
      /// </summary>
      public byte txFrameCnt;
      private byte txFrameWaitingAckCnt;
      public int txResendCnt;

      private int txTimeOutCnt;

      public byte RxFrameToRead;
      
      private Frame[] rxBuffer;
      /// <summary>
      /// Per sequence number, whether a frame with that number has been accepted; eof uses it to
      /// drop duplicates caused by resends.
      /// </summary>
      private int[]   rxStatus;
      private Frame   rxFrame;
      private int rxWrPtr;
      private int rxRdPtr;
      /// <summary>
      /// 0 outside a frame, 1 after a DLE there, 2 inside a frame, 3 after a DLE inside, 4 and 5
      /// reading the two checksum bytes.
      /// </summary>
      private byte rxState;
      private byte rxByteCnt;
      private byte rxCrc_0;
      private byte rxCrc_1;
      private byte rxCrc_tmp;
      /// <summary>
      /// Largest receive backlog seen, recorded only once eight or more frames are pending.
      /// </summary>
      public byte maxRxFrameNb;
      public int rxCrcErrorCnt;

      /// <summary>
      /// Acknowledgements carrying reply data, queued apart from data frames for
      /// ReadAckFrameWithData.
      /// </summary>
      private Frame[] rxAckBuffer;
      private int rxAckWrPtr;
      private int rxAckRdPtr;
      public byte RxAckFrameToRead;

      private byte[] rsbuffer = new byte[9];

      public Uart(SerialPort sPort)
      {
         rsbuffer[0] = _DLE;
         rsbuffer[1] = _STX;
         rsbuffer[2] = 1;
         rsbuffer[3] = 0;
         rsbuffer[4] = 4;
         rsbuffer[5] = 0x11;
         rsbuffer[6] = 1;
         rsbuffer[7] = _DLE;
         rsbuffer[8] = _ETX;

         serialPort = sPort;
         txBuffer = new Frame[BUFFER_SIZE];
         txStatus = new int[BUFFER_SIZE];

         rxStatus = new int[BUFFER_SIZE];
         rxBuffer = new Frame[BUFFER_SIZE];
         rxAckBuffer = new Frame[BUFFER_SIZE];

         inBuffer = new char[1024];
         inBufferLen = 0;

         Reset();
      }

      /// <summary>
      /// Clears all slot states, pointers and counters, dropping any queued or half-parsed frames.
      /// </summary>
      public void Reset()
      {
         for (int i = 0; i < BUFFER_SIZE; i++)
         {
            rxStatus[i] = STS_FRAME_FREE;
            txStatus[i] = STS_FRAME_FREE;
         }

         txWrPtr = 0;
         txRdPtr = 0;
         txRdBasePtr = 0;
         txFrameCnt = 0;
         txFrameWaitingAckCnt = 0;
         txTimeOutCnt = 0;
         txResendCnt = 0;

         rxState = 0;
         rxByteCnt = 0;
         rxWrPtr = 0;
         rxRdPtr = 0;
         RxFrameToRead = 0;
         maxRxFrameNb = 0;

         rxAckWrPtr = 0;
         rxAckRdPtr = 0;
         RxAckFrameToRead = 0;

         rxCrcErrorCnt = 0;
      }

      public void addFrameToTheSendingQueue(Frame frame)
      {
         
         // A frame with Length 0, or one arriving when 31 slots are in use, is not queued and the
         // caller gets no indication.
         if ((txFrameCnt < (BUFFER_SIZE - 1)) && (frame.Length > 0))
         {
            txBuffer[txWrPtr] = frame;
            txStatus[txWrPtr] = STS_FRAME_TO_SEND;
            // Wraps by the mask, e.g. slot 31 + 1 gives 0.
            txWrPtr = (txWrPtr + 1) & (BUFFER_SIZE - 1);
            txFrameCnt++;
         }
         else
         {
            frame = null;
         }
      }

      /// <summary>
      /// Returns 0, or -1 when the port write throws; after -1 the current frame keeps its slot and
      /// send status.
      /// </summary>
      public int TxHandle()
      {
         byte[] buf = new byte[50];

         // Each call counts the timeout down once; reaching zero means ten calls passed without an
         // acknowledgement, so all unacknowledged frames are resent.
         if (txTimeOutCnt > 0)
         {
            if (--txTimeOutCnt == 0) //there was no ACK
            {
               resendFrames();
            }
         }

         // Stops once every queued slot has been visited or 16 frames await acknowledgement, which
         // keeps at most half the sequence numbers outstanding, the same half-ring span eof's
         // duplicate check frees ahead.
         while ( (txRdPtr != txWrPtr) && (txFrameWaitingAckCnt < (BUFFER_SIZE / 2)) )
         {
            if ((txStatus[txRdPtr] == STS_FRAME_TO_SEND) || (txStatus[txRdPtr] == STS_FRAME_TO_RESEND))
            {
               // The slot index is the number the peer echoes in its acknowledgement, so
               // ackReceived can find the slot directly.
               txBuffer[txRdPtr].Header[0] = (byte)(txRdPtr);

               Frame frame = txBuffer[txRdPtr];

               // CRC1 sums the unescaped header and data bytes and CRC0 sums the successive CRC1
               // values, both modulo 256; e.g. header 05 01 and data 03 01 give CRC1 0x0A and CRC0
               // 0x1E, sent as DLE STX 05 01 03 01 DLE ETX 1E 0A.
               byte CRC1 = 0;
               byte  CRC0 = 0;
               byte tmp = 2;
               buf[0] = _DLE;
               buf[1] = _STX;
               byte i;

               for (i = 0; i < 2; i++)
               {
                  CRC1 += frame.Header[i];
                  CRC0 += CRC1;
                  buf[tmp++] = frame.Header[i];
                  if (frame.Header[i] == _DLE)
                  {
                     buf[tmp++] = _DLE;
                  }
               }

               for (i = 0; i < frame.Length; i++)
               {
                  CRC1 += frame.Data[i];
                  CRC0 += CRC1;
                  buf[tmp++] = frame.Data[i];
                  if (frame.Data[i] == _DLE)
                  {
                     buf[tmp++] = _DLE;
                  }
               }
               // The checksum bytes follow DLE ETX unescaped; RxHandle reads them as raw bytes in
               // states 4 and 5.
               buf[tmp++] = _DLE;
               buf[tmp++] = _ETX;
               buf[tmp++] = CRC0;
               buf[tmp++] = CRC1;

               try
               {
                  serialPort.Write(buf, 0, tmp);
               }
               catch
               {
                  return(-1); //TxError
               }

               // Only frames requesting acknowledgement are kept and restart the timeout; the
               // others free their slot at once.
               if (txBuffer[txRdPtr].Header[1] == COM_ALVATEC_SIGNAL_ACK_REQ)
               {
                  txFrameWaitingAckCnt++;
                  txStatus[txRdPtr] = STS_FRAME_WAIT_FOR_ACK;
                  txTimeOutCnt = TX_TIMEOUT_VALUE;
               }
               else
               {
                  txStatus[txRdPtr] = STS_FRAME_FREE;
               }

            }
            // The pointer also steps over slots in other states, which is how a resend round skips
            // frames already acknowledged.
            txRdPtr = (txRdPtr + 1) & (BUFFER_SIZE - 1);
         }

         return 0;
      }

      /// <summary>
      /// Rewinds the send pointer to the oldest unreleased slot and marks each frame still awaiting
      /// acknowledgement for resending, so TxHandle sends them again in their original order;
      /// acknowledged frames keep their state and are skipped. txResendCnt counts these rounds.
      /// </summary>
      void resendFrames()
      {
         int ptr = txRdBasePtr;

         txResendCnt++;

         while (ptr != txRdPtr)
         {  
            if (txStatus[ptr] == STS_FRAME_WAIT_FOR_ACK)
            {
               txFrameWaitingAckCnt--;
               txStatus[ptr] = STS_FRAME_TO_RESEND;
            }
            ptr = ++ptr & (BUFFER_SIZE - 1);
         }
         txRdPtr = txRdBasePtr;
      }

      /// <summary>
      /// Reads every byte already waiting and feeds it to the parser; returns 0, or -1 if the port
      /// throws, leaving parser state for the next call.
      /// </summary>
      public int RxHandle()
      {
         int i = 0;
         inBufferLen = 0;
         try
         {
            while (serialPort.BytesToRead > 0)
            {
               byte b = (byte)serialPort.ReadByte();
               switch (rxState)
               {
                  case 0:
                     // A DLE outside a frame may start one, so it is held back from the text until
                     // the next byte decides.
                     if (b == _DLE)
                     {
                        rxState = 1;
                     }
                     else 
                     {
                        if (i < inBuffer.Length - 1)
                        {
                           inBuffer[i++] = (char)b;
                           inBufferLen = i;
                        }
                     }
                     break;
                  case 1:
                     // DLE STX starts a frame with fresh checksums; DLE DLE keeps waiting; any
                     // other byte goes to the text and the DLE before it is dropped.
                     if (b == _STX)
                     {
                        rxByteCnt = 0;
                        rxCrc_0 = 0;
                        rxCrc_1 = 0;
                        rxFrame = new Frame();
                        rxState = 2;
                     }
                     else if (b != _DLE)
                     {
                        if (i < inBuffer.Length - 1)
                        {
                           inBuffer[i++] = (char)b;
                           inBufferLen = i;
                        }
                        rxState = 0;
                     }

                     break;
                  case 2:
                     if (b == _DLE)
                     {
                        rxState = 3;
                     }
                     else
                     {
                        // Checksums run over unescaped bytes in TxHandle's order, rxCrc_0 being
                        // the plain sum and rxCrc_1 the sum of sums.
                        rxCrc_0 += b;
						      rxCrc_1 += rxCrc_0;
						      // The first two bytes fill the header, the rest the data; an
						      // overlong frame is abandoned by returning to state 0.
						      if(rxByteCnt < 2)
						      {
							      rxFrame.Header[rxByteCnt] = b;
							      rxByteCnt++;
						      }
						      else if(rxByteCnt <= COM_ALVATEC_DATA_MAX_LENGTH)
						      {
							      rxFrame.Data[rxByteCnt - 2] = b;
							      rxByteCnt++;
						      }
						      else
						      {
							      rxState = 0;
						      }
                     }
                     break;

                  case 3:
                     // A doubled DLE stands for one 0x10 byte and is counted once in the checksum.
                     if (b == _DLE)
                     {
                        rxCrc_0 += b;
					      rxCrc_1 += rxCrc_0;
					      if (rxByteCnt < 2)
					      {
						      rxFrame.Header[rxByteCnt] = b;
						      rxByteCnt++;
						      rxState = 2;
					      }
					      else if (rxByteCnt < COM_ALVATEC_DATA_MAX_LENGTH)
					      {
						      rxFrame.Data[rxByteCnt - 2] = b;
						      rxByteCnt++;
						      rxState = 2;
					      }
					      else
					      {
						      rxState = 0;
					      }
                     }
                     else if (b == _ETX)
                     {
                        rxState = 4;
                     }

                     else if (b == _STX)		//Frame is broken, start again
					      {
						      // DLE STX inside a frame restarts byte collection, discarding the
						      // bytes gathered so far.
						      rxByteCnt = 0;
						      rxState = 2;
					      }
                     else
                     {
                        rxState = 0;
                     }

                     break;

                  case 4:
                     // The first checksum byte is the sum of sums, compared with rxCrc_1; the
                     // second, the plain sum, with rxCrc_0.
                     rxCrc_tmp = b;
                     rxState = 5;
                     break;

                  case 5:
                     if ((rxCrc_0 == b) && (rxCrc_1 == rxCrc_tmp))
                     {
                        eof();
                     }
                     else 
                     {
                        // A frame with a bad checksum is counted and dropped without any reply.
                        rxCrcErrorCnt++;
                     }
                     rxState = 0;
                     break;
               }
            }
            inBuffer[inBufferLen] = '\0';
            return 0;
         }
         catch
         {
            return -1;
         }
      }

      /// <summary>
      /// Called once for each frame whose checksum matched.
      /// </summary>
      private void eof()
      {
         if((rxFrame.Header[1] & COM_ALVATEC_SIGNAL_ACK) != 0) // Is it an ACK frame?
         {
		      ackReceived(rxFrame);
         }
         else  // It is not an ACK frame
         {
            // Length excludes the two header bytes.
            rxByteCnt -= 2;
            rxFrame.Length = rxByteCnt;

            // Frames numbered 0 are queued without a duplicate check and without acknowledgement.
            if (rxFrame.Header[0] == 0)
            {
               rxBuffer[rxWrPtr] = rxFrame;
               rxWrPtr = (rxWrPtr + 1) & (BUFFER_SIZE - 1);
               RxFrameToRead++;
            }
            else if (rxFrame.Header[0] < BUFFER_SIZE)
            {
               // A number already accepted is not queued again, though it is still acknowledged
               // below.
               if (rxStatus[rxFrame.Header[0]] == STS_FRAME_FREE)
               {
                  rxStatus[rxFrame.Header[0]] = STS_FRAME_TO_SEND;
                  rxBuffer[rxWrPtr] = rxFrame;
                  rxWrPtr = (rxWrPtr + 1) & (BUFFER_SIZE - 1);
                  RxFrameToRead++;
                  if (RxFrameToRead >= 8)
                  {
                     if (RxFrameToRead > maxRxFrameNb)
                        maxRxFrameNb = RxFrameToRead;
                  }
               }
               // Frees the number half the ring ahead so it can be accepted again after the sender
               // wraps, e.g. accepting 3 frees 19 and accepting 20 frees 4; numbers of 32 and
               // above are ignored with no acknowledgement.
               rxStatus[(rxFrame.Header[0] + (BUFFER_SIZE / 2)) & (BUFFER_SIZE - 1)] = STS_FRAME_FREE;
               sendAckWithoutData(rxFrame.Header[0]);
            }

         }
      }

      /// <summary>
      /// Header[0] names the acknowledged slot; acknowledgements for slots not awaiting one, such
      /// as repeats, are ignored.
      /// </summary>
      private void ackReceived(Frame frm)
      {
         byte ptr = frm.Header[0];

         if ((ptr < BUFFER_SIZE) && (txStatus[ptr] == STS_FRAME_WAIT_FOR_ACK))
         {
            if ((frm.Header[1] & COM_ALVATEC_SIGNAL_WDATA) != 0)
            {
               rxAckBuffer[rxAckWrPtr] = frm;
               rxAckWrPtr = (rxAckWrPtr + 1) & (BUFFER_SIZE - 1);
               RxAckFrameToRead++;
            }

            // The timeout restarts while other frames are still outstanding and stops when none
            // are.
            txStatus[ptr] = STS_FRAME_WAIT_FOR_RELEASE;
            --txFrameWaitingAckCnt;
            if (txFrameWaitingAckCnt == 0)
            {
                  txTimeOutCnt = 0;
            }
            else
            {
               txTimeOutCnt = TX_TIMEOUT_VALUE;
            }

            // Frees slots in order from the oldest, stopping at the first slot not in
            // WAIT_FOR_RELEASE, so an acknowledgement that arrives out of order frees its slot
            // only after the earlier ones.
            while ((txRdBasePtr != txRdPtr) && (txStatus[txRdBasePtr] == STS_FRAME_WAIT_FOR_RELEASE))
            {
               txStatus[txRdBasePtr] = STS_FRAME_FREE;
               txBuffer[txRdBasePtr] = null;
               txRdBasePtr = (txRdBasePtr + 1) & (BUFFER_SIZE - 1);
               --txFrameCnt;
            }
            
         }
      }

      /// <summary>
      /// Sends a data-free acknowledgement echoing the received number; the ACK flag 0x10 equals
      /// DLE, so it is always sent doubled, as is a number of 0x10. For number 3 the plain sum is
      /// 0x13 and the sum of sums 0x16, sent as 16 13.
      /// </summary>
      private void sendAckWithoutData(byte frameSeqN)
      {
         byte[] buf = new byte[10];
         
		   byte CRC1 = 0;
		   byte CRC0 = 0;

		   byte tmp = 3;
		   buf[0] = _DLE;
		   buf[1] = _STX;
		   buf[2]=frameSeqN;
		   if (frameSeqN == _DLE)
		   {
		      buf[tmp++] = _DLE;
		   }
		   buf[tmp++] = _DLE;
		   buf[tmp++] = COM_ALVATEC_SIGNAL_ACK;
         buf[tmp++] = _DLE;
		   buf[tmp++] = _ETX;

		   CRC0 += buf[2];
		   CRC1 += CRC0;
		   CRC0 += COM_ALVATEC_SIGNAL_ACK;
		   CRC1 += CRC0;

		   buf[tmp++] = CRC1;
		   buf[tmp++] = CRC0;

         serialPort.Write(buf, 0, tmp);
      }

      /// <summary>
      /// Returns the oldest unread data frame, or null when none is pending.
      /// </summary>
      public Frame ReadFrame()
      {
         if (RxFrameToRead > 0)
         {
            int ptr = rxRdPtr;
            rxRdPtr = (rxRdPtr + 1) & (BUFFER_SIZE - 1);
            RxFrameToRead--;
            return (rxBuffer[ptr]);
         }

         return null;
      }

      /// <summary>
      /// Same as ReadFrame for the separate queue of acknowledgements with reply data.
      /// </summary>
      public Frame ReadAckFrameWithData()
      {
         if (RxAckFrameToRead > 0)
         {
            int ptr = rxAckRdPtr;
            rxAckRdPtr = (rxAckRdPtr + 1) & (BUFFER_SIZE - 1);
            RxAckFrameToRead--;
            return (rxAckBuffer[ptr]);
         }
         return null;
      }
   }
}
