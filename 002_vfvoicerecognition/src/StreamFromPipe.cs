/*
 * Wraps the host pipe as a Stream yielding 16-bit little-endian audio. After SetRates, Read copies
 * bytes straight through when both rates give the same period. Otherwise it resamples by linear
 * interpolation between the previous and current input sample, using integer time counters. Byte,
 * char and 16-bit reads for the text settings, pass-through writes and a timed read share the same
 * pipe. Read carries interpolation state from one call to the next, so the audio must be consumed
 * in order by one reader.
 */
using System;
using System.IO.Pipes;
using System.IO;
using System.Threading;

namespace vfvoicerecognition
{
    class StreamFromPipe : Stream
    {
        NamedPipeClientStream pipeClient = null;

        byte[] InBuffer = new byte[1024];
        int InOffset, InCount;

        /// <summary>
        /// Running total of bytes returned by the overridden Read, counted in output bytes, not
        /// input bytes.
        /// </summary>
        public long bytereaded;

        /// <summary>
        /// TIn and TOut are the input and output sample periods in units of 1/2^28 second, e.g.
        /// 8000 Hz gives 33554 and 16000 Hz gives 16777. WVol_n1 holds the previous input sample,
        /// and NotRead marks a Sample whose outputs are not all written yet.
        /// </summary>
        int TIn, TOut, WVol_n1, DDWVol;
        bool NotRead;
        Int16 Sample;

        public StreamFromPipe(NamedPipeClientStream _pipeClient)
        {
            pipeClient = _pipeClient;
        }

        /// <summary>
        /// Must run before the first Read: until then both periods are 0, so Read copies bytes
        /// straight through. Also resets interpolation, so conversion starts from a zero previous
        /// sample.
        /// </summary>
        public void SetRates(int _RateIn, int _RateOut)
        {
            TIn = 268435456 / _RateIn;
            TOut = 268435456 / _RateOut;
            WVol_n1 = DDWVol = 0;
            NotRead = false;
        }

        #region inherited
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>
        /// A live stream has no length, position or seeking, so these members return fixed values.
        /// </summary>
        public override long Length { get { return -1; } }
        public override long Position { get { return 0; } set { } }
        public override long Seek(long offset, SeekOrigin origin) { return 0; }
        public override void SetLength(long value) { }

        /// <summary>
        /// Fixed at 2000 ms; the setter ignores its value.
        /// </summary>
        public override int ReadTimeout { get { return 2000; } set { } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int readbytes;
            int totalbytes = 0;
            int bufoffset = offset;

            // Equal periods need no conversion. Pipe bytes are copied into the buffer until count
            // bytes are gathered or the pipe disconnects, and an empty read waits 20 ms before
            // trying again.
            if (TIn == TOut) {
                while (pipeClient.IsConnected)
                {
                    if ((readbytes = InCount - InOffset) > 0)
                    {
                        if (readbytes >= count)
                        {
                            Array.Copy(InBuffer, InOffset, buffer, offset, count);
                            totalbytes = count;
                            InOffset += count;
                            break;
                        }
                        Array.Copy(InBuffer, InOffset, buffer, offset, readbytes);
                        bufoffset = offset + readbytes;
                        totalbytes = readbytes;
                        InOffset = InCount = 0;
                    }
                    if ((readbytes = pipeClient.Read(buffer, bufoffset, count - totalbytes)) > 0)
                    {
                        if ((totalbytes += readbytes) >= count)
                            break;
                        bufoffset += readbytes;
                    }
                    else
                    {
                        Thread.Sleep(20);
                    }
                }
            }
            else
            {
                // Each pass takes one input sample, or the one held over from the previous call,
                // and writes every output sample that falls between it and the sample before.
                do
                {
                    if (NotRead)
                        NotRead = false;
                    else if (!ReadShort(ref Sample))
                        break;
                    else
                        DDWVol -= TIn;

                    // DDWVol is the time left to the next output sample; each input sample moved
                    // it back by one input period when it was read.
                    if (DDWVol < 0)
                         {
                        do
                        {
                            if(totalbytes >= count)
                                {
                                // Buffer full: the current sample is kept and its remaining outputs
                                // are written on the next call, so no input is lost.
                                NotRead = true;
                                break;
                            }
                            // Weights the previous sample by -DDWVol/TIn and the current one by
                            // the rest. For 8000 to 16000 Hz, reading a sample sets DDWVol to
                            // -33554, which gives the previous sample. Next, -16777 gives their
                            // midpoint, and DDWVol then reaches 0, so two outputs are written per
                            // input.
                            UInt16 SampleOut = (UInt16)((WVol_n1 * -DDWVol + Sample * (TIn + DDWVol)) / TIn);
                            // Output is written low byte first, the same order ReadShort reads
                            // input.
                            buffer[bufoffset++] = (byte)(SampleOut & 255);
                            buffer[bufoffset++] = (byte)((SampleOut >> 8) & 255);
                            totalbytes += 2;
                            DDWVol += TOut;
                        } while (DDWVol < 0);
                        // The previous sample advances only once all outputs for this sample are
                        // written, so a held-over sample still interpolates from the right start.
                        if (!NotRead)
                            WVol_n1 = Sample;
                    }
                    else
                    {
                        // No output time fell at or before this input, as happens between outputs
                        // when downsampling, so it only becomes the previous sample.
                        WVol_n1 = Sample;
                    }

                } while (totalbytes < count && pipeClient.IsConnected);
            }

            bytereaded += totalbytes;
            return totalbytes;
        }

        /// <summary>
        /// Pass-through read without resampling. It stops after an empty read once timeout ms have
        /// passed since the call, returning what has arrived; a timeout of 0 or less stops at the
        /// first empty read. Ticks are compared by subtraction, which stays correct when TickCount
        /// wraps.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, int timeout)
        {
            int tickstart = Environment.TickCount;
            int readbytes;
            int totalbytes = 0;
            int bufoffset = offset;
            while (pipeClient.IsConnected)
            {
                if ((readbytes = pipeClient.Read(buffer, bufoffset, count - totalbytes)) > 0)
                {
                    if ((totalbytes += readbytes) >= count)
                        break;
                    bufoffset += readbytes;
                }
                else
                {
                    if (timeout <= 0)
                        break;
                    Thread.Sleep(30);

                    if (Environment.TickCount - tickstart >= timeout)
                        break;
                }
            }
            return totalbytes;
        }

        /// <summary>
        /// Returns false when disconnected or at end of stream, leaving bt unchanged.
        /// </summary>
        public bool ReadByte(ref byte bt)
        {
            int val;
            if(!pipeClient.IsConnected)
                return false;
            if ((val = pipeClient.ReadByte()) >= 0)
            {
                bt = (byte)val;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Joins two bytes, low first, into one UTF-16 code unit, the form Encoding.Unicode writes;
        /// GetParameters reads the settings this way.
        /// </summary>
        public bool ReadChar(ref char ch)
        {
            byte bt1 = 0, bt2 = 0;
            if (ReadByte(ref bt1) && ReadByte(ref bt2))
            {
                ch = (char)(bt1 | (bt2 << 8));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads one signed 16-bit little-endian PCM sample for the resampler.
        /// </summary>
        public bool ReadShort(ref Int16 ch)
        {
            byte bt1 = 0, bt2 = 0;
            if (ReadByte(ref bt1) && ReadByte(ref bt2))
            {
                ch = (Int16)(bt1 | (bt2 << 8));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Data written while disconnected is dropped without an error.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (pipeClient.IsConnected)
                pipeClient.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            pipeClient.Flush();
        }

        /// <summary>
        /// Closes the pipe only while it is still connected, then drops the reference before the
        /// base cleanup.
        /// </summary>
        public override void Close()
        {
            if (pipeClient != null && pipeClient.IsConnected)
                pipeClient.Close();
            pipeClient = null;
            base.Close();
        }
        #endregion inherited
    }
}
