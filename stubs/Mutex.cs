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

        public Mutex(bool ilkSahip, string ad)
        {
            dosya = new FileStream(Path.Combine(Path.GetTempPath(), ad + ".kilit"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }

        public bool WaitOne(int ms)
        {
            var kronometre = System.Diagnostics.Stopwatch.StartNew();
            while (flock((int)dosya.SafeFileHandle.DangerousGetHandle(), 2 | 4) != 0) // LOCK_EX | LOCK_NB
            {
                if (kronometre.ElapsedMilliseconds >= ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void ReleaseMutex() { flock((int)dosya.SafeFileHandle.DangerousGetHandle(), 8); } // LOCK_UN

        public void Dispose() { dosya.Dispose(); }

        [DllImport("libc", SetLastError = true)]
        static extern int flock(int fd, int islem);
    }
}
