// Windows'un adlı mutex'i yerine (Mono'da adlı mutex yalnız kendi sürecinde geçerli):
// /tmp altındaki bir kilit dosyasına flock(2). Yalnız Program'ın çağırdıkları var.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Caltenor
{
    internal sealed class Mutex : IDisposable
    {
        readonly FileStream dosya;
        readonly int fd;

        public Mutex(bool ilkSahip, string ad)
        {
            dosya = new FileStream(Path.Combine(Path.GetTempPath(), ad + ".kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            fd = (int)dosya.SafeFileHandle.DangerousGetHandle();
        }

        public bool WaitOne(int ms)
        {
            var kronometre = System.Diagnostics.Stopwatch.StartNew();
            while (flock(fd, 2 | 4) != 0) // LOCK_EX | LOCK_NB
            {
                if (kronometre.ElapsedMilliseconds >= ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void ReleaseMutex() { flock(fd, 8); } // LOCK_UN

        public void Dispose() { dosya.Dispose(); }

        [DllImport("libc", SetLastError = true)]
        static extern int flock(int fd, int islem);
    }
}
