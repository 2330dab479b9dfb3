using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace EImzaClient
{
    public partial class App : Application
    {
        /// <summary>
        /// Every launch uses the same two names: the mutex decides which process is first, and the
        /// pipe carries messages to that process.
        /// </summary>
        private const string MutexName = "EImzaClient_SingleInstance_VELRORIA";
        private const string PipeName = "EImzaClientIPC";
        /// <summary>
        /// Kept in a static field for the whole run so the mutex stays owned until OnExit releases
        /// it.
        /// </summary>
        private static Mutex _mutex;

        internal static MainWindow MainWin { get; private set; }
        public static string PendingUri { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Tek instance — ilk instance ayakta kalır
            _mutex = new Mutex(true, MutexName, out bool isNew);

            // URI'yi al (eimza://)
            string uri = e.Args.Length > 0 && e.Args[0].StartsWith("eimza://", StringComparison.OrdinalIgnoreCase)
                ? e.Args[0] : null;

            // isNew is false when another process already owns the mutex name.
            if (!isNew)
            {
                // İkinci instance: URI'yi named pipe üzerinden birinci instance'a gönder
                SendToPipe(uri ?? "bring-to-front");
                Shutdown();
                // Shutdown does not stop this method, so the return keeps the rest of startup from
                // running in the forwarding process.
                return;
            }

            // Set before the window is created, so the window's Loaded handler already sees it.
            PendingUri = uri;
            base.OnStartup(e);

            // Global hata yakalama
            DispatcherUnhandledException += (s, ex) =>
            {
                // Takes the message from at most two InnerException levels down, choosing the
                // deepest one that exists; it is empty when there is no inner exception, and then
                // only the top message is shown.
                var inner = ex.Exception.InnerException?.InnerException?.Message
                         ?? ex.Exception.InnerException?.Message ?? "";
                MessageBox.Show(
                    string.IsNullOrEmpty(inner) ? ex.Exception.Message
                        : $"{ex.Exception.Message}\n\nDetay: {inner}",
                    "E-İmza İstemcisi", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the dialog
                // closes.
                ex.Handled = true;
            };

            // The window is made here, not through StartupUri, so MainWin is set before links
            // arrive and a later launch that shuts down never opens one.
            MainWin = new MainWindow();
            MainWin.Show();

            // Named pipe server: ikinci instance'lardan gelen URI'yi dinle
            var pipeThread = new Thread(PipeServerLoop) { IsBackground = true };
            // A background thread does not keep the process alive once the window has closed.
            pipeThread.Start();
        }

        /// <summary>
        /// Serves one client at a time: each pass creates a server that allows one instance, reads
        /// one line, disconnects and disposes it before the next pass. Any exception ends the loop,
        /// and no later messages are read after that.
        /// </summary>
        private static void PipeServerLoop()
        {
            while (true)
            {
                try
                {
                    using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Message))
                    {
                        pipe.WaitForConnection();
                        using (var reader = new StreamReader(pipe))
                        {
                            string msg = reader.ReadLine();
                            pipe.Disconnect();
                            // A client that closed without writing gives null or empty; the
                            // continue still disposes the reader and pipe before waiting again.
                            if (string.IsNullOrEmpty(msg)) continue;

                            // UI thread'e gönder
                            Current.Dispatcher.InvokeAsync(() =>
                            {
                                var win = Current.MainWindow;
                                if (win == null) return;

                                // Setting Normal first brings a minimized window back so that
                                // Activate can show it.
                                win.WindowState = WindowState.Normal;
                                win.Activate();

                                if (msg != "bring-to-front" && MainWin != null)
                                    MainWin.HandleProtocolUri(msg);
                            });
                        }
                    }
                }
                catch { break; }
            }
        }

        private static void SendToPipe(string message)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits up to 2000 ms; a timeout or any other failure falls to the empty
                    // catch, so the forwarding launch exits anyway.
                    pipe.Connect(2000);
                    // Disposing the writer flushes the single line before the pipe closes.
                    using (var writer = new StreamWriter(pipe))
                        writer.WriteLine(message);
                }
            }
            catch { /* Birinci instance erişilemezse sessizce geç */ }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // In a forwarding launch the mutex was never acquired, so ReleaseMutex throws and the
            // empty catch absorbs it.
            try { _mutex?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }
    }
}
