/*
 * Entry point that runs a single EasyScap capture session.
 */
namespace EasyScapProj
{
    class Program
    {
        static void Main(string[] args)
        {
            EasyScap easyScap = new EasyScap();
            easyScap.CaptureProc();
        }
    }
}
