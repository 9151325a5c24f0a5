/*
 * Console program that opens the first card and camera through LibScap, puts the camera into
 * software-trigger mode and sends 5000 software triggers. For each trigger, video_callback times
 * how long it takes to see a frame. ZKCaptureProc drives the sequence: init, create card then
 * camera, configure, capture, then close camera, card and library. The trigger loop in
 * CaptureProc01 and video_callback share startTime, endTime, image_nums and times, because the
 * loop stamps startTime before each trigger and the callback measures from it. CaptureProc02 is a
 * separate pull-based path that fills the ten arrays in dst_bufs from scap_get_buf, with
 * DemoBufMalloc and DemoBufFree around it.
 */
using System;//控制台程序
using CxpCapDemo;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
namespace CopyBufExample
{
    class Program
    {
        static void Main(string[] args)
        {
            CopyCapture cap = new CopyCapture();
            cap.ZKCaptureProc();
        }
    }
    public class CopyCapture
    {
        /// <summary>
        /// Kept in a field so the delegate handed to scap_start_capture stays reachable as long as
        /// this object; a local would become collectable once CaptureProc01 returns.
        /// </summary>
        private LibScap.scap_callback capture_callback;
        /// <summary>
        /// Ten slots, matching dst_buf_num and the ten frames CaptureProc02 reads; the byte arrays
        /// inside stay null until DemoBufMalloc sizes them.
        /// </summary>
        public dst_frame_buf[] dst_bufs = new CopyCapture.dst_frame_buf[10];
        public struct dst_frame_buf
        {
            public byte[] df_buf;
        };
        /// <summary>
        /// Byte length of each allocated array, set by DemoBufMalloc and used to clamp every copy
        /// in CaptureProc02.
        /// </summary>
        private ulong dst_buf_size = 0;
        private ulong dst_buf_num = 10;
        /// <summary>
        /// Written by the trigger loop just before each TriggerSoftware command and read by
        /// video_callback, so each measurement spans from the latest trigger to the callback.
        /// </summary>
        private DateTime startTime = DateTime.Now;
        private DateTime endTime = DateTime.Now;
        /// <summary>
        /// image_nums counts frames with a non-null base address; times counts those whose delay
        /// exceeded the threshold.
        /// </summary>
        private int image_nums = 0;
        private int times = 0;
        EventWaitHandle are = new AutoResetEvent(false);
        /// <summary>
        /// Returns at once on a zero context. For a frame with a non-null base it measures time
        /// since the last trigger: a trigger at t and a callback at t+6.2 ms gives 6.2 &gt; 4.5, so
        /// times is incremented and the frame index printed before image_nums advances.
        /// </summary>
        private void video_callback(System.IntPtr p_cb_contex, System.IntPtr h_buf, System.IntPtr p_base, ulong size)
        {
            if (p_cb_contex == IntPtr.Zero)
            {
                return;
            }

            {
                if (p_base != IntPtr.Zero)
                {
                    endTime = DateTime.Now;
                    TimeSpan elapsedTime = endTime - startTime;
                    double elapsedMilliseconds = elapsedTime.TotalMilliseconds;
                    if (elapsedMilliseconds > 4.5)
                    {
                        times++;
                        Console.WriteLine(string.Format("{0} 超时耗时: {1} 毫秒", image_nums, elapsedMilliseconds));
                    }
                    image_nums++;
                }
            }

        }
        /// <summary>
        /// Acts only on a false result: it fetches the last error text into a 1024-character
        /// buffer, passing that capacity by reference, and prints the returned code with it.
        /// </summary>
        public void DemoLog(Boolean result)
        {
            if (false == result)
            {
                int res;
                StringBuilder loginfo = new StringBuilder(1024);
                ulong size = 1024;
                res = LibScap.scap_get_last_error_info(loginfo, ref size);
                Console.WriteLine("res={0}, loginfo={1}\n", res, loginfo);
            }
        }
        /// <summary>
        /// Loads device-level settings first, then camera-level settings, from two JSON files given
        /// as relative names; return values are not checked.
        /// </summary>
        public void SetTriggerByFile(System.IntPtr h_cap)
        {
            LibScap.scap_set_param_by_file(h_cap, LibScap.scap_level.scap_device, "software.json");
            LibScap.scap_set_param_by_file(h_cap, LibScap.scap_level.scap_camera, "mik.json");
        }
        /// <summary>
        /// Turns trigger mode on before choosing the Software source, then sets exposure and a
        /// 1280x1280 size; every value is passed as a string.
        /// </summary>
        public void set_soft_trigger_by_cmd(System.IntPtr h_cap)//设置相机软触发模式
        {
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "TriggerMode", "On");
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "TriggerSource", "Software");
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "ExposureTime", "2000");
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "Width", "1280");
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "Height", "1280");
        }
        /// <summary>
        /// The camera takes triggers from LinkTrigger0, while the device level is set to generate
        /// them: frame period, exposure, pulse count, input mask and glitch time.
        /// </summary>
        public void set_hard_trigger_by_cmd(System.IntPtr h_cap)//设置采集卡硬触发模式
        {
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "TriggerMode", "On");
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "TriggerSource", "LinkTrigger0");
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_camera, "VersionUsed", "CXP_Version_1_1");

            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_device, "DeviceTriggerMode", "HardwareTrigger");
            LibScap.scap_set_float(h_cap, LibScap.scap_level.scap_device, "DeviceFramePeriod", 100);
            LibScap.scap_set_float(h_cap, LibScap.scap_level.scap_device, "DeviceExposureTime", 50);
            LibScap.scap_set_integer(h_cap, LibScap.scap_level.scap_device, "DevicePulseNumber", 20);
            LibScap.scap_set_string(h_cap, LibScap.scap_level.scap_device, "CardioInMask", "IIN11");
            LibScap.scap_set_float(h_cap, LibScap.scap_level.scap_device, "CardioGlitchTime", 1);
        }
        /// <summary>
        /// Drops every array reference and then the slot array itself, so dst_bufs cannot be
        /// indexed again on this instance after the call.
        /// </summary>
        public void DemoBufFree()
        {
            for (ulong buf_idx = 0; buf_idx < dst_buf_num; buf_idx++)
            {
                dst_bufs[buf_idx].df_buf = null;
            }
            dst_bufs = null;
        }
        /// <summary>
        /// Returns false without allocating when the stream query fails or defines no payload size,
        /// since payloadsize then stays 0. Otherwise each of the ten slots gets its own array of
        /// payload_size bytes, and dst_buf_size records that length.
        /// </summary>
        public Boolean DemoBufMalloc(IntPtr h_cap)
        {
            Boolean result = true;
            ulong payloadsize = 0;
            //查询数据流信息
            LibScap.cxp_ds_info ds_info = new LibScap.cxp_ds_info();
            if (LibScap.scap_get_data_stream_info(h_cap, ref ds_info, true))
            {
                if (ds_info.defines_payloadsize != 0)
                {
                    payloadsize = ds_info.payload_size;
                }
            }
            if (0 == payloadsize)
                return false;

            for (ulong buf_idx = 0; buf_idx < dst_buf_num; buf_idx++)
            {
                dst_bufs[buf_idx].df_buf = new byte[payloadsize];
            }
            if (!result)
                DemoBufFree();
            else
                dst_buf_size = payloadsize;

            return result;
        }
        /// <summary>
        /// Sets callback parameters, then starts capture with video_callback, and on failure prints
        /// the last error and returns. The 5000 triggers are spaced by at least 10 ms, so the loop
        /// runs at least 50 seconds, then prints the over-threshold count and waits for a key.
        /// </summary>
        public void CaptureProc01(System.IntPtr h_cap)
        {
            LibScap.cxp_callback_param cb_param = new LibScap.cxp_callback_param();
            // The largest ulong value appears to be used as an effectively unlimited wait.
            cb_param.i_timeout = UInt64.MaxValue;
            LibScap.scap_set_callback_param(h_cap, ref cb_param);

            capture_callback = new LibScap.scap_callback(video_callback);
            if (false == LibScap.scap_start_capture(h_cap, capture_callback, h_cap, 32, UInt64.MaxValue, false))
            {
                {
                    ulong buf_size = 1024;
                    StringBuilder buf = new StringBuilder(1024);
                    int res = LibScap.scap_get_last_error_info(buf, ref buf_size);
                    Console.WriteLine("start error is {0}, info:{1}\n", res, buf);

                }
                return;
            }
            for (int i = 0; i < 5000; i++)
            {
                startTime = DateTime.Now;
                LibScap.scap_set_command(h_cap, LibScap.scap_level.scap_camera, "TriggerSoftware");
                Thread.Sleep(10);
            }
            Console.WriteLine(string.Format("超时: {0} 次", times));
            Console.WriteLine("Press any key to stop capture!");
            Console.ReadKey();

        }

        /// <summary>
        /// Starts acquisition and allocates destination buffers, then issues ten DeviceTriggerStart
        /// commands 13 ms apart before reading any frames.
        /// </summary>
        public void CaptureProc02(System.IntPtr h_cap)
        {
            LibScap.scap_start(h_cap, 255);
            if (!DemoBufMalloc(h_cap))
                return;
            for (int count = 0; count < 10; count++)
            {
                LibScap.scap_set_command(h_cap, LibScap.scap_level.scap_device, "DeviceTriggerStart");
                Thread.Sleep(13);
            }

            ulong GetBufTimeOut = UInt64.MaxValue;
            int frame_count = 0;
            while (frame_count < 10) // 采集10次
            {
                IntPtr p_cap_buf = IntPtr.Zero;
                IntPtr p_buf_base = IntPtr.Zero;
                ulong buf_size = 0;
                // frame_count advances only on success, so slots fill in order 0 to 9 and never
                // index past the ten-element array.
                if (LibScap.scap_get_buf(h_cap, GetBufTimeOut, ref p_cap_buf, ref p_buf_base, ref buf_size))
                {
                    // The copy is clamped to the size allocated in DemoBufMalloc, so a larger
                    // delivered buffer cannot overrun the destination array.
                    if (buf_size > dst_buf_size)
                        buf_size = dst_buf_size;
                    Marshal.Copy(p_buf_base, dst_bufs[frame_count].df_buf, 0, (Int32)buf_size);

                    frame_count = frame_count + 1;
                    // Returned to the library only after Marshal.Copy has finished reading from
                    // p_buf_base.
                    LibScap.scap_back_buffer(h_cap, p_cap_buf);
                }
                else
                {
                    // Any failed get, timeout included, ends the loop early, leaving later slots
                    // unfilled before stop and free.
                    int res = LibScap.scap_get_last_error(h_cap);
                    if (res == -1006/*SCAP_ERROR_TIMEOUT*/)
                    {
                    }
                    break;
                }
            }
            LibScap.scap_stop(h_cap);
            DemoBufFree();
        }
        /// <summary>
        /// Rejects a zero handle with false; otherwise returns the library's result for loading the
        /// file at the interface level.
        /// </summary>
        public bool SetCameraByFile(IntPtr hcap, string file_name)
        {
            if (hcap == IntPtr.Zero)
            {
                return false;
            }

            bool result = LibScap.scap_set_param_by_file(hcap, LibScap.scap_level.scap_interface, file_name);
            return result;
        }
        public void ZKCaptureProc()
        {
            LibScap.scap_init();
            // Index 0 selects the first card and the first camera on it.
            IntPtr card = LibScap.scap_create_card(0);
            IntPtr camera = LibScap.scap_create_by_camera(card, 0);
            // On failure the card is closed and the library shut down after a key press.
            if (camera == IntPtr.Zero)
            {
                Console.WriteLine("Open camera failed!");
                Console.ReadKey();
                LibScap.scap_close_card(card);
                LibScap.scap_done();
            }
            else
            {
                // Configuration must come before CaptureProc01, which starts capture and sends the
                // triggers.
                set_soft_trigger_by_cmd(camera);
                CaptureProc01(camera);
                // 使用 scap_close_by_camera 函数释放不再使用的相机句柄
                LibScap.scap_close_by_camera(camera);
                //释放采集卡句柄
                LibScap.scap_close_card(card);
                // Teardown runs in reverse order of creation: camera, then card, then the library.
                LibScap.scap_done();
            }
        }
    }
}
