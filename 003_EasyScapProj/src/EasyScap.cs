/*
 * Runs one capture session through the capture library. It initializes the library, opens card 0,
 * opens a stream for camera index 0, and loads device-level and camera-level settings from two
 * JSON files. It then starts capture with video_callback and sends a trigger-start command. After
 * a key press it tears everything down in the reverse order of setup. Each delivered frame reaches
 * video_callback, which prints the buffer address and length.
 */
using System;
using CxpCapDemo;

namespace EasyScapProj
{
    public class EasyScap
    {
        /// <summary>
        /// The delegate is held in a field so it stays referenced while native code may still call
        /// it; otherwise it could be garbage-collected mid-capture.
        /// </summary>
        private LibScap.scap_callback capture_callback;

        private void video_callback(IntPtr p_cb_contex, IntPtr h_buf, IntPtr p_base, ulong size)
        {
            // The context is the device handle passed to scap_start_capture, so a zero context
            // means no frame is processed.
            if (p_cb_contex == IntPtr.Zero)
                return;
            if (p_base != IntPtr.Zero)
            {
                Console.WriteLine("\nGet frame， addr：{0}, data len: {1}", p_base, size);
                // 此处进行具体应用处理，可根据需求创建bitmap 进行显示；也可有其他算法处理
            }
        }


        public void CaptureProc()
        {
            //初始化库 
            LibScap.scap_init();

            //1. 创建采集卡操作句柄
            IntPtr h_scap_card = LibScap.scap_create_card(0);
            if (h_scap_card == IntPtr.Zero)
            {
                Console.WriteLine("Open capture card failed, press any key to exit!");
                Console.ReadKey();
                return;
            }

            //2. 通过扫描方式获取的链路创建流通道（跟接的视频设备索引号有关） 
            IntPtr h_scap_device = LibScap.scap_create_by_camera(h_scap_card, 0);
            // The card is already open at this point, so it is closed and the library shut down
            // before returning.
            if (h_scap_device == IntPtr.Zero)
            {
                Console.WriteLine("Open camera and stream failed, press any key to exit!");
                Console.ReadKey();
                LibScap.scap_close_card(h_scap_card);
                LibScap.scap_done();
                return;
            }

            //3. 设置采集相关参数
            // 3.1 设置设备参数 - 可通过上位机生成 或者 直接调用scap_set_parameter 接口设置参数
            LibScap.scap_level eLevel = LibScap.scap_level.scap_device;
            string json_file_0 = "software.json";
            LibScap.scap_set_param_by_file(h_scap_device, eLevel, json_file_0);

            // 3.2 设置视频源输出参数 - 可通过上位机生成 或者 直接调用scap_set_parameter 接口设置参数
            eLevel = LibScap.scap_level.scap_camera;
            string json_file_1 = "camera.json";
            LibScap.scap_set_param_by_file(h_scap_device, eLevel, json_file_1);

            // 设置相机回调函数
            capture_callback = this.video_callback;
            // The device handle doubles as the callback context that video_callback checks.
            LibScap.scap_start_capture(h_scap_device, capture_callback, h_scap_device, 16u, UInt64.MaxValue, false);
            // The trigger command is sent only after capture has started.
            LibScap.scap_set_command(h_scap_device, LibScap.scap_level.scap_device, "DeviceTriggerStart");

            // 3.3 开始采集 
            Console.WriteLine("Press any key to stop capture!");
            // Frames arrive through the callback while this call blocks.
            Console.ReadKey();

            // 4. 停止采集
            LibScap.scap_stop_capture(h_scap_device);

            // 5. 关闭流通道 
            LibScap.scap_close_by_camera(h_scap_device);

            // 6. 关闭采集卡 
            LibScap.scap_close_card(h_scap_card);

            //关闭库
            LibScap.scap_done();
        }
    }
}
