/*
 * Chooses at startup between a diagnostic mode and the normal sign-in flow. When there are exactly
 * two arguments and the first is a known switch, the second names an output folder and the
 * matching preview or visual check runs instead of the app. Checks exit with code 0 on success,
 * while previews stay open. Most branches catch a failure, write "FAIL: " and the error to a
 * per-area text file in that folder, and exit with code 1. Otherwise an unhandled-error logger is
 * installed, an update check starts, and a login dialog gates a loading window that prepares the
 * main window before it is shown.
 */
using System.IO;
using System.Windows;
using Lornelix.Infrastructure;

namespace Lornelix.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Any other argument count, or an unknown switch, skips every diagnostic branch. For
        // example, "--live-preview out" runs the live preview with folder out, while
        // "--live-preview" alone starts the normal app.
        if (e.Args.Length == 2 &&
            (e.Args[0] == "--login-preview" ||
             e.Args[0] == "--experience-preview" || e.Args[0] == "--experience-test" ||
             e.Args[0] == "--epg-public-check"))
        {
            base.OnStartup(e);
            // No main window is set in these modes, so shutdown is left to explicit Shutdown calls
            // and the process survives windows that the preview or check opens and closes.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Queued so the work runs once the dispatcher loop is going. The async lambda becomes
            // an async void Action, so its own try/catch is the only place its failures are
            // caught.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // The public-feed and experience checks exit with 0; the experience preview
                    // keeps running, in login mode for --login-preview.
                    if (e.Args[0] == "--epg-public-check")
                    {
                        // GetFullPath resolves a relative folder against the current directory.
                        await ExperiencePreview.CheckPublicFeedsAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                        return;
                    }
                    if (e.Args[0] == "--experience-test")
                    {
                        await ExperiencePreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                        return;
                    }
                    await ExperiencePreview.ShowAsync(Path.GetFullPath(e.Args[1]), e.Args[0] == "--login-preview");
                }
                catch (Exception error)
                {
                    // Created first so the failure report can be written even when the run failed
                    // before making the folder. Concatenating the exception writes its full
                    // ToString text.
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "experience-layout.txt"),
                        "FAIL: " + error);
                    // Exit code 1 marks the run as failed.
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && (e.Args[0] == "--settings-preview" ||
                                   e.Args[0] == "--settings-visual-test"))
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // The preview is synchronous and leaves the app running; only the visual test
                    // shuts down.
                    if (e.Args[0] == "--settings-preview")
                        SettingsPreview.Show(Path.GetFullPath(e.Args[1]));
                    else
                    {
                        await SettingsPreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                    }
                }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "settings-layout.txt"),
                        "FAIL: " + error);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && (e.Args[0] == "--access-preview" ||
                                   e.Args[0] == "--access-form-preview" ||
                                   e.Args[0] == "--access-visual-test"))
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // --access-form-preview differs from --access-preview only in passing true to
                    // Show.
                    if (e.Args[0] == "--access-visual-test")
                    {
                        await AccessPreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                    }
                    else AccessPreview.Show(Path.GetFullPath(e.Args[1]),
                        e.Args[0] == "--access-form-preview");
                }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "access-layout.txt"),
                        "FAIL: " + error);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && (e.Args[0] == "--details-preview" ||
                                   e.Args[0] == "--details-visual-test"))
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (e.Args[0] == "--details-preview")
                        DetailPreview.Show(Path.GetFullPath(e.Args[1]));
                    else
                    {
                        await DetailPreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                    }
                }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "details-layout.txt"),
                        "FAIL: " + error);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && (e.Args[0] == "--series-preview" ||
                                   e.Args[0] == "--series-detail-preview" ||
                                   e.Args[0] == "--series-visual-test"))
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // --series-detail-preview differs from --series-preview only in the true flag
                    // passed to Show.
                    if (e.Args[0] == "--series-visual-test")
                    {
                        await SeriesPreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                    }
                    else SeriesPreview.Show(Path.GetFullPath(e.Args[1]),
                        e.Args[0] == "--series-detail-preview");
                }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "series-layout.txt"),
                        "FAIL: " + error);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && (e.Args[0] == "--movies-preview" ||
                                   e.Args[0] == "--movies-visual-test"))
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    if (e.Args[0] == "--movies-preview")
                        MoviePreview.Show(Path.GetFullPath(e.Args[1]));
                    else
                    {
                        await MoviePreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                    }
                }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "movies-layout.txt"),
                        "FAIL: " + error);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && (e.Args[0] == "--live-preview" ||
                                   e.Args[0] == "--live-visual-test"))
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    // The live preview is awaited but, unlike the check, is not followed by
                    // Shutdown.
                    if (e.Args[0] == "--live-preview")
                        await LivePreview.ShowAsync(Path.GetFullPath(e.Args[1]));
                    else
                    {
                        await LivePreview.CheckAsync(Path.GetFullPath(e.Args[1]));
                        Shutdown(0);
                    }
                }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    File.WriteAllText(Path.Combine(e.Args[1], "live-layout.txt"),
                        "FAIL: " + error);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--home-visual-test")
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await HomePreview.CheckAsync(Path.GetFullPath(e.Args[1])); Shutdown(0); }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    // Unlike the other branches, this failure report holds only the exception
                    // message, not its full text.
                    File.WriteAllText(Path.Combine(e.Args[1], "home-layout.txt"), "FAIL: " + error.Message);
                    Shutdown(1);
                }
            }));
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--home-preview")
        {
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Shown directly inside OnStartup, not queued on the dispatcher and without a catch,
            // so no failure file is written for this switch.
            HomePreview.Show(Path.GetFullPath(e.Args[1]));
            return;
        }
        if (e.Args.Length == 2 && e.Args[0] == "--smoke-test")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await SmokeTest.RunAsync(Path.GetFullPath(e.Args[1])); Shutdown(0); }
                catch (Exception error)
                {
                    Directory.CreateDirectory(e.Args[1]);
                    // The smoke-test report records the exception type name and message.
                    File.WriteAllText(Path.Combine(e.Args[1], "smoke-test.txt"),
                        "FAIL: " + error.GetType().Name + " " + error.Message);
                    Shutdown(1);
                }
            }));
            // base.OnStartup runs after the work is queued here, but the queued work still starts
            // only after OnStartup returns to the dispatcher.
            base.OnStartup(e);
            return;
        }
        // Installed only for the normal app. A UI-thread exception is logged under the local
        // application data folder and reported to the user, then marked handled so the app keeps
        // running.
        DispatcherUnhandledException += (_, args) =>
        {
            new SafeLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GaldaDex", "logs")).Write("ui.unhandled", args.Exception);
            MessageBox.Show("Não foi possível concluir a operação. Consulte o diagnóstico e tente novamente.", "Área41 Connecta");
            args.Handled = true;
        };
        base.OnStartup(e);
        // Not awaited, so startup continues while the update check runs; the controller is
        // disposed when the app exits.
        AppUpdateController.Current.CheckAsync();
        Exit += (_, _) => AppUpdateController.Current.Dispose();
        // Kept explicit until the main window is shown, so closing the login dialog and the
        // loading window does not end the process.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // ApplicationIdle priority lets the dispatcher finish pending higher-priority work before
        // the login flow starts.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            // A dialog result of false or null ends the app.
            if (!new LoginWindow().ShowDialog().GetValueOrDefault()) { Shutdown(); return; }
            var main = new MainWindow();
            var loading = new ContentLoadingWindow();
            loading.Show();
            try
            {
                // The loading window drives the main window's content preparation; the main window
                // is created first but shown only after this completes.
                await loading.RunAsync(main.PrepareContentAsync);
                loading.Close();
                // The main window is set before the shutdown mode switches, so from now on closing
                // it ends the app.
                MainWindow = main;
                main.Show();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
            catch (Exception error)
            {
                // On a loading failure both windows close (the main one was never shown), the
                // error is logged, and the app shuts down after the message.
                loading.Close();
                new SafeLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaDex", "logs"))
                    .Write("content.loading", error);
                main.Close();
                MessageBox.Show("Não foi possível carregar o conteúdo. Tente entrar novamente.", "Área41 Connecta");
                Shutdown();
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
