/*
 * Opens the camera with OpenCam(0, 0), restores and prints its ROI, and starts free-running
 * capture. The callback counts each buffer that carries data. A key press stops the capture, and
 * the count is printed before the camera closes.
 */
using System;

namespace CxpCapDemo
{
    class Program
    {
        static int frame_count = 0;
        /// <summary>
        /// Held in a static field so the delegate passed to start_run_param stays reachable while
        /// capture still calls it.
        /// </summary>
        static LibScap.scap_callback grab_callback;

        static void video_callback(IntPtr p_cb_contex, IntPtr h_buf, IntPtr p_base, ulong size)
        {
            if (p_base != IntPtr.Zero)
            {
                frame_count++;
                // start_run_param captures with control, so every buffer is handed back.
                LibScap.scap_back_buffer(p_cb_contex, h_buf);
            }
        }

        static void Main(string[] args)
        {
            CxpCapClass cap = new CxpCapClass();
            if (!cap.OpenCam(0, 0))
                return;
            cap.SetRoi();
            cap.GetRoi();
            Console.WriteLine("Width: {0}, Height: {1}", cap.m_width, cap.m_height);
            cap.SetFreerun();
            grab_callback = video_callback;
            cap.start_run_param(grab_callback, 16u);
            Console.WriteLine("Press any key to stop capture!");
            Console.ReadKey();
            cap.StopGrabbing();
            Console.WriteLine("Frames: {0}", frame_count);
            cap.CloseCam();
        }
    }
}
