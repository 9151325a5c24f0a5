/*
 * Runs the three sample programs on a terminal and checks their output and exit codes, then drives
 * CopyCapture and CxpCapClass directly against card 0 and camera 0. Run finds the solution root,
 * polls conditions and drives each program. FrameCounter supplies a capture callback. xUnit builds
 * a new class instance for each test, so every CopyCaptureTests and CxpCapClassTests test opens
 * the card and camera in its constructor and closes them in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using CopyBufExample;
using CxpCapDemo;
using Xunit;

// The tests share the stand-in's one card and camera.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Run
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Walks up parent folders until one holds Samples.slnx. If no folder up to the root does,
        /// GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "Samples.slnx")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Polls every 10 ms and returns one last evaluation, so a condition met right at the
        /// deadline still counts; with 2000 ms that is about 200 polls.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(10);
            return condition();
        }

        /// <summary>
        /// Starts a built program in its folder on a terminal (Mono's Console.ReadKey only waits on
        /// one), presses a key half a second after its output shows the job is done, and returns exit code and output.
        /// </summary>
        public static Tuple<int, string> Program(string exe, string folder, Func<string, bool> done, int seconds)
        {
            // script -qec runs mono in a pseudo-terminal, discards the typescript to /dev/null and
            // passes back the child's exit code through -e.
            ProcessStartInfo info = new ProcessStartInfo("script", "-qec \"mono '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "'\" /dev/null");
            info.WorkingDirectory = Path.Combine(Root, folder);
            // Makes the programs write non-ASCII text, such as CopyBufExample's count line, as
            // UTF-8, matching StandardOutputEncoding.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            StringBuilder output = new StringBuilder();
            using (Process process = Process.Start(info))
            {
                // Output arrives on another thread while WaitUntil reads the builder, so both
                // sides lock it. The final null line only appends a newline.
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // The result is ignored, so the key is pressed even after a timeout; a missed job
                // then shows up in the asserts on the returned output.
                WaitUntil(() => { lock (output) return done(output.ToString()); }, seconds * 1000);
                Thread.Sleep(500);
                process.StandardInput.Write("x");
                process.StandardInput.Flush();
                // The process gets ten seconds before it is killed. The untimed WaitForExit then
                // also waits for the asynchronous output to drain before ExitCode and the text are
                // read.
                if (!process.WaitForExit(10000))
                    process.Kill();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output.ToString());
            }
        }
    }

    /// <summary>Counts frames and hands each buffer back, as captures with control need.</summary>
    class FrameCounter
    {
        public int Count;

        public void Callback(IntPtr p_cb_contex, IntPtr h_buf, IntPtr p_base, ulong size)
        {
            // A buffer with no data is neither counted nor handed back.
            if (p_base == IntPtr.Zero)
                return;
            // Interlocked, because the capture thread increments Count while the test thread reads
            // it.
            Interlocked.Increment(ref Count);
            LibScap.scap_back_buffer(p_cb_contex, h_buf);
        }
    }

    public class ProgramStartTests
    {
        [Fact]
        public void CopyBufExampleFiresItsTriggersAndPrintsTheLateCount()
        {
            var run = Run.Program("CopyBufExample.exe", "001_CopyBufExample", o => o.Contains("Press any key"), 120);
            // The regex captures the count printed on CopyBufExample's final line; a missing line
            // fails with the whole output as the message.
            Match late = Regex.Match(run.Item2, "超时: (\\d+) 次");
            Assert.True(late.Success, run.Item2);
            Assert.InRange(int.Parse(late.Groups[1].Value), 0, 4999);
            Assert.Equal(0, run.Item1);
        }

        [Fact]
        public void CxpCapDemoPrintsTheRoiAndCountsFreeRunFrames()
        {
            var run = Run.Program("CxpCapDemo.exe", "002_CxpCapDemo", o => o.Contains("Press any key"), 30);
            // The demo calls SetRoi before GetRoi, so the printed size is the one SetRoi restores.
            Assert.Contains("Width: 1920, Height: 1080", run.Item2);
            Match frames = Regex.Match(run.Item2, "Frames: (\\d+)");
            Assert.True(frames.Success, run.Item2);
            Assert.True(int.Parse(frames.Groups[1].Value) > 0, run.Item2);
            Assert.Equal(0, run.Item1);
        }

        [Fact]
        public void EasyScapProjPrintsTheTenFramesOfItsJsonSettings()
        {
            // The program counts as done once ten data lines have appeared. The exact counts below
            // also fail if it prints more than ten.
            var run = Run.Program("EasyScapProj.exe", "003_EasyScapProj", o => Regex.Matches(o, "data len: 307200").Count >= 10, 30);
            Assert.Equal(10, Regex.Matches(run.Item2, "Get frame").Count);
            Assert.Equal(10, Regex.Matches(run.Item2, "data len: 307200").Count);
            Assert.Equal(0, run.Item1);
        }
    }

    public class CopyCaptureTests : IDisposable
    {
        readonly IntPtr card, camera;

        public CopyCaptureTests()
        {
            // The library is initialised before the card is created, and the camera comes from
            // that card. Dispose closes them in reverse order.
            LibScap.scap_init();
            card = LibScap.scap_create_card(0);
            camera = LibScap.scap_create_by_camera(card, 0);
        }

        public void Dispose()
        {
            LibScap.scap_close_by_camera(camera);
            LibScap.scap_close_card(card);
        }

        [Fact]
        public void CaptureProc02CopiesTenHardTriggeredFramesAndReturns()
        {
            CopyCapture cap = new CopyCapture();
            cap.set_hard_trigger_by_cmd(camera);
            // A background thread, so a CaptureProc02 that never returns cannot keep the test
            // process alive after Join gives up at 20 seconds.
            Thread run = new Thread(() => cap.CaptureProc02(camera)) { IsBackground = true };
            run.Start();
            Assert.True(run.Join(20000), "CaptureProc02 still waits for frames");
            Assert.Null(cap.dst_bufs);
        }

        [Fact]
        public void SetTriggerByFileAppliesMikJson()
        {
            string folder = Environment.CurrentDirectory;
            // The current directory is switched to the sample's folder only around the call, so
            // SetTriggerByFile finds its settings there. The finally block restores it even if the
            // call throws.
            Environment.CurrentDirectory = Path.Combine(Run.Root, "001_CopyBufExample");
            try
            {
                new CopyCapture().SetTriggerByFile(camera);
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
            StringBuilder source = new StringBuilder(64);
            // size passes the builder's capacity of 64 to scap_get_string by reference.
            ulong size = 64;
            long width = 0;
            Assert.True(LibScap.scap_get_string(camera, LibScap.scap_level.scap_camera, "TriggerSource", source, ref size));
            Assert.Equal("LinkTrigger0", source.ToString());
            Assert.True(LibScap.scap_get_integer(camera, LibScap.scap_level.scap_camera, "Width", ref width));
            Assert.Equal(1280, width);
        }
    }

    public class CxpCapClassTests : IDisposable
    {
        readonly CxpCapClass cap = new CxpCapClass();
        readonly FrameCounter frames = new FrameCounter();

        public CxpCapClassTests()
        {
            Assert.True(cap.OpenCam(0, 0));
        }

        public void Dispose()
        {
            cap.StopGrabbing();
            cap.CloseCam();
        }

        [Fact]
        public void ClickCaptureGivesAFrameForEachSoftwareExecute()
        {
            cap.SetSoftwareTrigger();
            Assert.True(cap.start_click_param(frames.Callback, 8));
            // Three software executes, 30 ms apart, on a click capture with 8 buffers.
            for (int i = 0; i < 3; i++)
            {
                cap.SendSoftwareExecute();
                Thread.Sleep(30);
            }
            // Waits up to 2 s for three frames, then 100 ms more so that any extra frame would
            // arrive before the exact check.
            Run.WaitUntil(() => frames.Count >= 3, 2000);
            Thread.Sleep(100);
            Assert.Equal(3, frames.Count);
        }

        [Fact]
        public void PauseStopsFreeRunFramesUntilRestart()
        {
            cap.SetFreerun();
            Assert.True(cap.start_run_param(frames.Callback, 8));
            Assert.True(Run.WaitUntil(() => frames.Count > 0, 2000));
            Assert.True(cap.begin_pause());
            // The 50 ms lets frames already in flight land, so the count must then stay fixed for
            // the next 300 ms.
            Thread.Sleep(50);
            int paused = frames.Count;
            Thread.Sleep(300);
            Assert.Equal(paused, frames.Count);
            Assert.True(cap.begin_restart());
            Assert.True(Run.WaitUntil(() => frames.Count > paused, 2000));
        }

        [Fact]
        public void SettingsReadBack()
        {
            // GetCameraFeature returns values as strings, so the exposure set as 5000 reads back
            // as "5000". An unknown feature reads back as null, as checked further down.
            cap.SetExposureTime(5000);
            Assert.Equal("5000", cap.GetCameraFeature("ExposureTime"));
            double gain = 0;
            cap.SetGain(2.5);
            Assert.True(cap.GetGain(ref gain));
            Assert.Equal(2.5, gain);

            // Width is changed alone, then SetRoi is shown to restore 1920 × 1080, as the demo
            // prints.
            cap.SetCameraFeature("Width", "640");
            cap.GetRoi();
            Assert.Equal(640, cap.m_width);
            cap.SetRoi();
            cap.GetRoi();
            Assert.Equal(1920, cap.m_width);
            Assert.Equal(1080, cap.m_height);
            Assert.Null(cap.GetCameraFeature("NoSuchFeature"));

            // SetCameraByFile returns true and applies camera.json, which leaves the height at
            // 480. A missing file returns false.
            Assert.True(cap.SetCameraByFile(Path.Combine(Run.Root, "003_EasyScapProj", "camera.json")));
            cap.GetRoi();
            Assert.Equal(480, cap.m_height);
            Assert.False(cap.SetCameraByFile(Path.Combine(Run.Root, "missing.json")));

            LibScap.SequencerControlParam param = new LibScap.SequencerControlParam();
            param.SequencerMode = "On";
            param.SequencerSetCount = 2;
            param.SequencerSetSelector = 1;
            param.SequencerExposureTime = 3000;
            param.SequencerGainRaw = 4;
            param.SequencerBalanceRatio_R = 1.2;
            param.SequencerBalanceRatio_G = 1.0;
            param.SequencerBalanceRatio_B = 1.5;
            // The balance ratios are written R 1.2, G 1.0, B 1.5. The selector reads back Blue
            // with ratio 1.5, so only the last of the three shows.
            cap.MultiSetCameraFeature(param);
            Assert.Equal("On", cap.GetCameraFeature("SequencerMode"));
            Assert.Equal("2", cap.GetCameraFeature("SequencerSetCount"));
            Assert.Equal("1", cap.GetCameraFeature("SequencerSetSelector"));
            Assert.Equal("3000", cap.GetCameraFeature("SequencerExposureTime"));
            Assert.Equal("4", cap.GetCameraFeature("SequencerGainRaw"));
            Assert.Equal("Blue", cap.GetCameraFeature("SequencerBalanceRatioselector"));
            Assert.Equal("1.5", cap.GetCameraFeature("SequencerBalanceRatio"));

            // Argument 0 selects LinkTrigger0 and 1 selects Line0.
            cap.SetExternTrigger(0);
            Assert.Equal("LinkTrigger0", cap.GetCameraFeature("TriggerSource"));
            cap.SetExternTrigger(1);
            Assert.Equal("Line0", cap.GetCameraFeature("TriggerSource"));
        }
    }
}
