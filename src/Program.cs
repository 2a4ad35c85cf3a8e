/*
 * Starts the app as a single instance. The first process owns a named mutex, creates a named
 * auto-reset event, builds the main window and runs the WPF loop, while a background thread waits
 * on the event to bring the window back from the tray. A later process finds the mutex taken,
 * signals that event and exits. Unhandled errors are logged, and those on the UI thread also show
 * a message and are marked handled.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;

namespace LorreMex
{
    public static class Program
    {
        // 단일 인스턴스 중복 실행 시 다른 창이 전면으로 뜰 수 있도록
        // 전면 전환 권한을 명시적으로 허용하는 시스템 호출.
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);
        private static string MutexName => "LorreMex_SingleInstance_Mutex" + AppInstance.Suffix;
        private static string ShowEventName => "LorreMex_SingleInstance_Show" + AppInstance.Suffix;

        [STAThread]
        public static int Main(string[] args)
        {
            // 추가 코드 페이지 인코딩 등록.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            AppInstance.Parse(args);

            using var mutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                // 기존 인스턴스에 창 표시 요청 후 종료한다.
                AllowSetForegroundWindow(-1);
                // The first instance creates the event only after taking the mutex, so opening it
                // is retried up to 20 times at 250 ms, about five seconds, before giving up. The
                // -1 passed above lets any process take the foreground.
                for (int i = 0; i < 20; i++)
                {
                    try
                    {
                        using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                        ev.Set();
                        break;
                    }
                    catch { Thread.Sleep(250); }
                }
                return 0;
            }

            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

            // Explicit shutdown keeps the process alive when the main window closes or never
            // opens, as with --tray.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlLoader.Load("Styles.xaml"));

            // 전역 오류 로그
            app.DispatcherUnhandledException += OnUnhandled;
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                OperationLogFile.Append(DateTime.Now, "처리되지 않은 오류: " + e.ExceptionObject);
            };

            var settings = SettingsStore.Load();

            // --tray : 창을 띄우지 않고 트레이에서 시작
            bool startHidden = args.Any(
                a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

            var main = new MainWindow(settings);
            // 세션 종료(로그오프/시스템 종료) 시 처리
            app.SessionEnding += (s, e) => main.OnSessionEnding();
            if (!startHidden) main.Show();

            // 단일 인스턴스 중복 실행 시 창 표시 요청을 기다리는 백그라운드 스레드
            var waiter = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // An auto-reset event releases one wait per Set, so each signal from a
                        // later instance shows the window once. BeginInvoke runs ShowFromTray on
                        // the UI thread.
                        showEvent.WaitOne();
                        if (app.Dispatcher.HasShutdownStarted) break;
                        app.Dispatcher.BeginInvoke(new Action(main.ShowFromTray));
                    }
                    catch { break; }
                }
            })
            { IsBackground = true, Name = "SingleInstanceWaiter" };
            waiter.Start();

            return app.Run();
        }

        private static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            OperationLogFile.Append(DateTime.Now, "오류: " + e.Exception);
            MessageBox.Show("예상하지 못한 오류가 발생했습니다.\n\n" + e.Exception.Message,
                "LorreMex", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the dispatcher running instead of ending the
            // app.
            e.Handled = true;
        }
    }
}
