/*
 * Wraps the native LibScap capture library for one CXP frame grabber card and one camera. OpenCam
 * creates and configures a card handle, then creates a device handle from it and stores it in
 * h_scap. Every later method passes h_scap to LibScap to set or read camera-level or device-level
 * features. Callers open the camera, choose a trigger mode and parameters, then start capture with
 * a callback; pause, restart, stop and close act on the same handle. Most failures are written to
 * the console from scap_get_last_error_info instead of being thrown.
 */
using System;
using System.Windows.Forms;

namespace CxpCapDemo
{
    public class CxpCapClass
    {
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays referenced while this object
        /// lives; a delegate reachable only from unmanaged code could be collected by the GC while
        /// capture still calls it.
        /// </summary>
        private LibScap.scap_callback capture_callback;
        /// <summary>
        /// Zero means not opened or already closed. Only SetCameraByFile checks it for zero; every
        /// other method passes it to LibScap as is.
        /// </summary>
        IntPtr h_scap = IntPtr.Zero;
        /// <summary>
        /// Chooses where SetExposureTime writes: true sends it to the device-level
        /// DeviceExposureTime, false to the camera's ExposureTime. It starts false and is only
        /// cleared here, by SetFreerun and SetSoftwareTrigger.
        /// </summary>
        bool exposure_cxp = false; //快门是否受CXP线端控制端标志位

        /// <summary>
        /// Defaults until GetRoi overwrites both from the camera; they are long because
        /// scap_get_integer writes them through ref.
        /// </summary>
        public long m_width = 1920;
        public long m_height = 1080;
        public CxpCapClass()
        {
            // Runs once per instance, before any other LibScap call made by this class.
            LibScap.scap_init();
        }

        //打开相机，成功返回true
        public bool OpenCam(uint card_index, uint camera_index)
        {
            // create card
            IntPtr h_card = LibScap.scap_create_card(card_index);
            // The message box result is ignored, so any button just leads to returning false.
            if (h_card == IntPtr.Zero)
            {
                Console.WriteLine("Open capture card failed, press any key to exit!");
                MessageBox.Show("打开采集卡失败", "ERROR", MessageBoxButtons.AbortRetryIgnore);
                return false;
            }
            // These interface-level settings are written on the card before the device is created;
            // their return values are not checked.
            LibScap.scap_set_string(h_card, LibScap.scap_level.scap_interface, "FirmwareMode", "AAAA");
            LibScap.scap_set_integer(h_card, LibScap.scap_level.scap_interface, "DeviceSelector", card_index);
            LibScap.scap_set_string(h_card, LibScap.scap_level.scap_interface, "CxpLinkConfiguration", "Auto");
            LibScap.gentl_dev_info dev_info = new LibScap.gentl_dev_info(); //预读相机信息
            // Pre-reads device 0 regardless of camera_index, and only to log its ID; a failed read
            // does not stop the open.
            if (LibScap.scap_preread_device_info(h_card, 0, ref dev_info))
            {
                Console.WriteLine("get dev_id is {0}\n", dev_info.DeviceID);
            }
            // create device
            h_scap = LibScap.scap_create_by_camera(h_card, camera_index);
            // The card handle is not stored in any field; on failure it is closed here, and on
            // success CloseCam passes only h_scap to scap_close_by_card.
            if (h_scap == IntPtr.Zero)
            {
                // info_len is passed by ref as the buffer capacity and matches the StringBuilder's
                // 1024.
                ulong info_len = 1024;
                System.Text.StringBuilder error_info = new System.Text.StringBuilder(1024);
                int error_code = LibScap.scap_get_last_error_info(error_info, ref info_len);
                Console.WriteLine("scap_create_by_camera error is {0}, info:{1}\n", error_code, error_info);

                Console.WriteLine("Open camera failed, press any key to exit!");
                MessageBox.Show("打开相机失败,可尝试切换链接速率", "ERROR", MessageBoxButtons.AbortRetryIgnore);
                LibScap.scap_close_card(h_card);
                return false;
            }
            return true;
        }

        //关闭相机
        public void CloseCam()
        {
            // Resetting the handle makes SetCameraByFile refuse to run after a close.
            LibScap.scap_close_by_card(h_scap);
            h_scap = IntPtr.Zero;

        }

        /// <summary>
        /// Returns the library's result unchanged; begin_restart does the same for scap_restart.
        /// </summary>
        public bool begin_pause()
        {
            bool retcode = LibScap.scap_pause(h_scap);
            return retcode;

        }
        public bool begin_restart()
        {
            bool retcode = LibScap.scap_restart(h_scap);
            return retcode;

        }
        //开始抓取图像,开启抓取线程
        public bool start_run_param(LibScap.scap_callback grab_callback, uint buf_num)
        {
            // Run mode writes the same period and exposure as click mode but leaves
            // DeviceTriggerMode untouched and sets DevicePulseNumber to 0 instead of 1.
            double freq = 10000;
            double exposuretime = 1000;
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_device, "DeviceFramePeriod", freq);
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_device, "DeviceExposureTime", exposuretime);
            LibScap.scap_set_integer(h_scap, LibScap.scap_level.scap_device, "DevicePulseNumber", 0);
            // Replaces any delegate stored by an earlier start, so only the latest callback stays
            // referenced.
            capture_callback = new LibScap.scap_callback(grab_callback);
            // h_scap is passed both as the device and as the context argument, so the callback
            // receives the device handle back.
            bool retcode = LibScap.scap_start_capture(h_scap, capture_callback, h_scap, buf_num, UInt64.MaxValue, true);
            return retcode;

        }
        public bool start_click_param(LibScap.scap_callback grab_callback, uint buf_num)
        {
            double exposuretime = 1000; // 1ms
            double freq =  10000;   //10 ms


            // Puts the card in software trigger mode before capture starts; frames are then
            // requested by SendSoftwareExecute, which issues DeviceTriggerStart at the same device
            // level.
            LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_device, "DeviceTriggerMode", "Software");
            LibScap.scap_set_float (h_scap, LibScap.scap_level.scap_device, "DeviceFramePeriod", freq);
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_device, "DeviceExposureTime", exposuretime);
            LibScap.scap_set_integer(h_scap, LibScap.scap_level.scap_device, "DevicePulseNumber", 1);
           
            capture_callback = new LibScap.scap_callback(grab_callback);
            bool retcode = LibScap.scap_start_capture(h_scap, capture_callback, h_scap, buf_num, UInt64.MaxValue, true);
            return retcode;
        }

        //结束抓取图像
        public void StopGrabbing()
        {
            // Capture stops, but capture_callback is still held, so a later start just replaces
            // it.
            LibScap.scap_stop_capture(h_scap);
        }

        //设置曝光时间
        public void SetExposureTime(double value)
        {
            bool bRet;
            // Example: after SetFreerun succeeds, exposure_cxp is false, so SetExposureTime(1000)
            // writes 1000 to the camera's ExposureTime.
            if (exposure_cxp)
                bRet = LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_device, "DeviceExposureTime", value);
            else
                bRet = LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "ExposureTime", value);
            if (!bRet)
            {
                Console.WriteLine("scap_get_float ExposureTime return:{0}\n", bRet);
                // Same error-reporting pattern as OpenCam: a 1024-character buffer with its
                // capacity passed by ref.
                ulong info_len = 1024;
                System.Text.StringBuilder error_info = new System.Text.StringBuilder(1024);
                int error_code = LibScap.scap_get_last_error_info(error_info, ref info_len);
                Console.WriteLine("scap_get_float error is {0}, info:{1}\n", error_code, error_info);
            }
        }

        //设置增益
        public void SetGain(double value)
        {
            bool bRet;
            string gain_type = "AnalogAll";

            // The selector is set first so Gain applies to AnalogAll. The selector result is
            // overwritten by the Gain result, so only a Gain failure is reported.
            bRet = LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "GainSelector", gain_type);
             bRet = LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "Gain", value);
            Console.WriteLine("scap_set_float Gain return:{0}\n", bRet);
            if (!bRet)
            {
                Console.WriteLine("scap_get_float Gain return:{0}\n", bRet);
                ulong info_len = 1024;
                System.Text.StringBuilder error_info = new System.Text.StringBuilder(1024);
                int error_code = LibScap.scap_get_last_error_info(error_info, ref info_len);
                Console.WriteLine("scap_get_float error is {0}, info:{1}\n", error_code, error_info);
            }
        }
        //获取增益
        public bool GetGain(ref double value)
        {
            bool bRet;
            string gain_type = "AnalogAll";

            bRet = LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "GainSelector", gain_type);
            // Uses the same selector-then-value order as SetGain and returns only the read's
            // success.
            bRet = LibScap.scap_get_float(h_scap, LibScap.scap_level.scap_camera, "Gain", ref value);
            if (!bRet)
            {
                Console.WriteLine("scap_get_float Gain return:{0}\n", bRet);
                ulong info_len = 1024;
                System.Text.StringBuilder error_info = new System.Text.StringBuilder(1024);
                int error_code = LibScap.scap_get_last_error_info(error_info, ref info_len);
                Console.WriteLine("scap_get_float error is {0}, info:{1}\n", error_code, error_info);
            }
            return bRet;

        }


        //设定自由运行
        public void SetFreerun()
        {
			// TriggerMode Off lets the camera run freely. exposure_cxp changes only if the camera
			// accepts ExposureMode Timed; otherwise it keeps its previous value.
			LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerMode", "Off");
			bool b = LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "ExposureMode", "Timed");
			if (b) exposure_cxp = false; //快门受应用层软件控制
		}

		//设置软件触发
		public void SetSoftwareTrigger()
        {
            LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerMode", "On");
            // Tries LinkTrigger0 first and falls back to CXPin only if the camera rejects it, so
            // whichever of the two entries the camera accepts ends up selected.
            if (!LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerSource", "LinkTrigger0"))
            {
                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerSource", "CXPin");
            }
            // The device-level trigger mode is not set here; start_click_param sets it to
            // Software.
            bool b = LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "ExposureMode", "Timed");
			if (b) exposure_cxp = false; //快门受应用层软件控制
		}

		//设置外触发触发
		public void SetExternTrigger(int mode)
        {

            // Mode 0 triggers the camera over the link from a card hardware input with a mask and
            // glitch time. Mode 1 triggers from the camera's own Line0 input and sets the device
            // trigger mode to "NULL". Any other value changes nothing, and exposure_cxp is left
            // untouched in both modes.
            if (mode == 0)
            {

                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerMode", "On");
                if (!LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerSource", "LinkTrigger0"))
                {
                    LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerSource", "CXPin");
                }
                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_device, "DeviceTriggerMode", "Hardware");
                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_device, "CardioInMask", "IIN11");
                LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_device, "CardioGlitchTime", 1.0);

            }
            else if (mode == 1)
            {

                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerMode", "On");
                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "TriggerSource", "Line0");
                LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_device, "DeviceTriggerMode", "NULL");
            }


        }

   
        //发送软件触发命令
        public void SendSoftwareExecute()
        {
            // The return value is discarded, so a failed trigger is not reported.
            LibScap.scap_set_command(h_scap, LibScap.scap_level.scap_device, "DeviceTriggerStart");
        }

        //设置采集区域
        public void SetRoi()
        {
            //设置宽度和高度
            uint roi_w = 1920;
            // Writes a fixed 1920×1080 that matches the defaults of m_width and m_height; those
            // fields are only refreshed by GetRoi.
            LibScap.scap_set_integer(h_scap, LibScap.scap_level.scap_camera, "Width", roi_w); //3840 4096
            uint roi_h = 1080;
            LibScap.scap_set_integer(h_scap, LibScap.scap_level.scap_camera, "Height", roi_h);


        }

        public void GetRoi()
        {
           
            //获取宽度和高度
            LibScap.scap_get_integer(h_scap, LibScap.scap_level.scap_camera, "Width", ref m_width); //3840 4096

            LibScap.scap_get_integer(h_scap, LibScap.scap_level.scap_camera, "Height", ref m_height);


        }
        /// <summary>
        /// The set selector is written before the per-set values so they land in that set. The
        /// balance ratio selector is switched to Red, Green and Blue before each matching ratio
        /// write. No return value is checked.
        /// </summary>
        public void MultiSetCameraFeature(LibScap.SequencerControlParam param)
        {

            LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "SequencerMode", param.SequencerMode);
            LibScap.scap_set_integer(h_scap, LibScap.scap_level.scap_camera, "SequencerSetCount", param.SequencerSetCount);
            LibScap.scap_set_integer(h_scap, LibScap.scap_level.scap_camera, "SequencerSetSelector", param.SequencerSetSelector);
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "SequencerExposureTime", param.SequencerExposureTime);
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "SequencerGainRaw", param.SequencerGainRaw);
            LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "SequencerBalanceRatioselector", "Red");
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "SequencerBalanceRatio", param.SequencerBalanceRatio_R);
             LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "SequencerBalanceRatioselector", "Green");
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "SequencerBalanceRatio", param.SequencerBalanceRatio_G);
            LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, "SequencerBalanceRatioselector", "Blue");
            LibScap.scap_set_float(h_scap, LibScap.scap_level.scap_camera, "SequencerBalanceRatio", param.SequencerBalanceRatio_B);




        }
        public void SetCameraFeature(string pFeature, string value)
        {
            // A generic string write whose success is discarded; GetCameraFeature is its read
            // counterpart.
            LibScap.scap_set_string(h_scap, LibScap.scap_level.scap_camera, pFeature, value);
        }

        public string GetCameraFeature(string pFeature)
        {
            LibScap.mw_node_info_t feature_node = new LibScap.mw_node_info_t();
            // Node info is fetched only to log the feature's node type. The value is read into a
            // 64-character buffer, and null is returned if the read fails.
            LibScap.scap_get_node_info(h_scap, LibScap.scap_level.scap_camera, pFeature, ref feature_node);
            Console.WriteLine("Get {0}, node type:{1}\n", pFeature, feature_node.node_type);
            ulong read_length = 64;
            System.Text.StringBuilder read_buffer = new System.Text.StringBuilder(64);
            bool bret = LibScap.scap_get_string(h_scap, LibScap.scap_level.scap_camera, pFeature, read_buffer, ref read_length);
            string str = read_buffer.ToString();
            if (!bret)
            {
                return null;
            }
            return str;

        }
        public bool SetCameraByFile(string file_name)
        {
            // This is the only method that checks the handle before calling the library.
            if (h_scap == IntPtr.Zero)
            {
                System.Windows.Forms.MessageBox.Show("h_scap为NULL，请检查是否打开相机，是否把返回值成功赋值给成员变量h_scap", "ERROR", System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore);
                return false;
            }
            // Parameters from the file are applied at the camera level, and the library's result
            // is returned as is.
            bool bret = LibScap.scap_set_param_by_file(h_scap, LibScap.scap_level.scap_camera, file_name);
            return bret;

        }

    }
}
