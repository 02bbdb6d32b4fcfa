/*
 * Builds checksummed command frames, writes them to one shared static serial port and polls that
 * port for replies, logging the traffic as hex. Callers assign an opened SerialPort to connect;
 * sendCommand then writes a frame, and one of the read methods collects whatever bytes have
 * arrived after a delay. The ready flag holds sending back, and locker gives callers one object to
 * lock around a send-and-read pair. Helpers convert between hex text and bytes and between a short
 * and two bytes.
 */
using System;
using System.Text;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Threading;

namespace ABSClient.utils
{
    /// <summary>
    /// 串口调试类
    /// </summary>
    public static class SerialPortUtil
    {
        /// <summary>
        /// sendCommand, sendCommandTest and both common readers check this is non-null and open
        /// before touching it.
        /// </summary>
        public static SerialPort connect = null;

        public static bool ready = true;

        // 一次发送和读取响应期间占用串口，避免后台任务之间的收发混在一起
        public static readonly object locker = new object();


        public static byte[] sendCommand(byte commandId, byte[] content)
        {
            // Polls ready every 10 ms and gives up with null once tryCount passes 100, so after
            // about 101 sleeps or roughly one second.
            int tryCount = 0;
            while (!ready)
            {
                tryCount++;
                Console.WriteLine("等待就绪状态");
                Thread.Sleep(10);
                if (tryCount > 100)
                {
                    return null;
                }
            }

            // With no payload the frame is always three bytes: length 0x01, the command, and a
            // checksum equal to 1 plus the command modulo 256, e.g. command 0x10 gives 01 10 11.
            if (content == null || content.Length == 0)
            {
                /**
                 * 固定3字节
                 */
                byte[] sendByte = new byte[3];
                sendByte[0] = 0x01;
                sendByte[1] = commandId;
                sendByte[2] = (byte)(1 + commandId);
                // The built frame is returned whether or not the port was open, so a non-null
                // result does not prove it was written.
                if (connect != null && connect.IsOpen)
                {
                    connect.Write(sendByte, 0, 3);
                    Console.WriteLine("output:" + bytesToHexString(sendByte));
                }
                else
                {
                    Console.WriteLine("未打开串口");
                }
                return sendByte;
            }
            else
            {
                /**
                 * 长度可变
                 */
                int contentLength = content.Length;
                // The length byte counts the command plus the payload; Convert.ToByte throws an
                // OverflowException if the payload is longer than 254 bytes.
                byte sendlength = Convert.ToByte(contentLength + 1);

                // Checksum is the byte-wrapped sum of length, command and every payload byte, e.g.
                // command 0x20 with payload 05 06 gives length 3 and checksum 0x2E, frame 03 20 05
                // 06 2E.
                byte sendOrCheck = 0;
                sendOrCheck = (byte)(sendOrCheck + sendlength);
                sendOrCheck = (byte)(sendOrCheck + commandId);

                foreach (byte b in content)
                {
                    sendOrCheck = (byte)(sendOrCheck + b);
                }
                byte[] sendByte = new byte[contentLength + 3];
                sendByte[0] = sendlength;
                sendByte[1] = commandId;
                for (int i = 2; i < contentLength + 2; i++)
                {
                    sendByte[i] = content[i - 2];
                }
                // The checksum always occupies the last slot, after the length, command and copied
                // payload.
                sendByte[contentLength + 3 - 1] = sendOrCheck;

                if (connect != null && connect.IsOpen)
                {
                    connect.Write(sendByte, 0, contentLength + 3);
                    string returns = "";
                    foreach (var b in sendByte)
                    {
                        returns = returns + b.ToString() + ",";
                    }
                    Console.WriteLine("output:" + bytesToHexString(sendByte));
                }
                else
                {
                    Console.WriteLine("未打开串口");
                }
                return sendByte;
            }
        }

        public static void sendCommandTest()
        {
            if (connect != null && connect.IsOpen)
            {
                // Writes a fixed frame parsed from hex, then reads the reply with the common
                // reader and discards it.
                byte[] testCommand = SerialPortUtil.HexStringToBytes("03 FC CA A5 6E");
                connect.Write(testCommand, 0, testCommand.Length);
                SerialPortUtil.readAnswerCommon();
            }
        }

        /**
         * 共同的读取响应的方法
         **/
        public static byte[] readAnswerCommon()
        {
            try
            {
                // Gives the device 50 ms to answer, then polls every 30 ms up to 21 more times,
                // about 680 ms in all, before timing out with null.
                System.Threading.Thread.Sleep(50);
                if (connect == null)
                {
                    return null;
                }
                if (!(connect.IsOpen))
                {
                    return null;
                }
                int count = connect.BytesToRead;
                if (count == 0)
                {
                    int tryCount = 0;
                    while (count == 0)
                    {
                        tryCount++;
                        Console.WriteLine("重新获取响应");
                        Thread.Sleep(30);
                        count = connect.BytesToRead;
                        if (tryCount > 20)
                        {
                            Console.WriteLine("下发响应超时");
                            return null;
                        }
                    }
                }
                // Takes only the bytes present at this moment, so a reply still arriving may come
                // back partial, and leftover bytes from an earlier reply may be included.
                byte[] readBuffer = new byte[count];
                connect.Read(readBuffer, 0, count);

                Console.WriteLine("reply:" + bytesToHexString(readBuffer));

                return readBuffer;
            }
            catch (Exception e)
            {
                // Any exception is logged and turned into null, the same result as a timeout.
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                return null;
            }

        }

        public static byte[] readConnectAnswerCommon()
        {
            // Same polling as readAnswerCommon with longer waits, 500 ms first and then 100 ms
            // steps, about 2.6 s in all, but without a catch, so port exceptions reach the caller.
            System.Threading.Thread.Sleep(500);
            if (connect == null)
            {
                return null;
            }
            if (!(connect.IsOpen))
            {
                return null;
            }
            int count = connect.BytesToRead;
            if (count == 0)
            {
                int tryCount = 0;
                while (count == 0)
                {
                    tryCount++;
                    Console.WriteLine("重新获取响应");
                    Thread.Sleep(100);
                    count = connect.BytesToRead;
                    if (tryCount > 20)
                    {
                        Console.WriteLine("下发响应超时");
                        return null;
                    }
                }
            }
            byte[] readBuffer = new byte[count];
            connect.Read(readBuffer, 0, count);

            Console.WriteLine("reply:" + bytesToHexString(readBuffer));

            return readBuffer;
        }

        public static void readAnswerAndShow()
        {
            // After 500 ms with nothing to read, shows a message box; otherwise it reads and logs
            // the reply without returning it.
            Thread.Sleep(500);
            int count = connect.BytesToRead;
            if (count == 0)
            {
                MessageBox.Show("下发未响应");

                return;
            }
            byte[] readBuffer = new byte[count];
            connect.Read(readBuffer, 0, count);
            string returns = "";
            foreach (var b in readBuffer)
            {
                returns = returns + b.ToString() + ",";
            }
            Console.WriteLine("reply" + bytesToHexString(readBuffer));

        }


        public static void FromShort(short number, out byte byte1, out byte byte2)
        {
            // Splits little-endian: byte1 is the low byte, so 0x1234 gives byte1 0x34 and byte2
            // 0x12.
            byte2 = (byte)(number >> 8); byte1 = (byte)(number & 0xff);
        }

        public static int ToShort(byte byte1, byte byte2)
        {
            //byte convert to short
            short outs;
            // Reassembles as a signed short, so a set high bit yields a negative int: byte1 0xFE
            // with byte2 0xFF gives -2.
            outs = (short)((byte2 & 0xFF) << 8);
            short convertByte1 = byte1;
            outs = (short)(outs + convertByte1);
            return outs;
        }

        //转化16进制字符串为byte字节数组
        //"02 01 01 BF 7e"
        public static byte[] HexStringToBytes(String hs)
        {
            // Tokens are split on single spaces only, and each must parse as one base-16 byte
            // value.
            string[] shs = hs.Trim().Split(' ');
            byte[] bytes = new byte[shs.Length];
            for (int i = 0; i < shs.Length; i++)
            {
                bytes[i] = Convert.ToByte(shs[i], 16);
            }
            return bytes;
        }

        //转化byte字节数组 为 16进制字符串显示
        public static string bytesToHexString(byte[] bytes)
        {
            if (bytes == null)
                return null;
            StringBuilder ry = new StringBuilder();
            for (int i = 0; i < bytes.Length; ++i)
            {
                // Each byte becomes two uppercase hex digits and a space, with the trailing space
                // trimmed, so 0A FF becomes "0A FF" and an empty array gives an empty string.
                ry.Append(String.Format("{0:X2} ", bytes[i]));
            }
            return ry.ToString().Trim();
        }
    }
}
