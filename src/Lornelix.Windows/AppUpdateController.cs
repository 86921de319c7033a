/*
 * Checks for a newer release through UpdateService and, on request, downloads, verifies and
 * launches its installer, while exposing status text and flags for binding. A single semaphore
 * lets only one check or install run at a time, and a call that finds it taken returns at once
 * instead of waiting. CheckAsync stores the manifest it receives (or null) in _release, which
 * InstallAsync later uses; CanInstall turns false while an install is running. Dispose cancels the
 * shared token so pending network and hashing work stops, and after each await the code tests the
 * disposed flag before changing state.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using Lornelix.Core;
using Lornelix.Infrastructure;
using Microsoft.Win32;

namespace Lornelix.Windows;

public sealed class AppUpdateController:Observable,IDisposable
{
    /// <summary>
    /// Automatic redirects are off, so a redirect response reaches UpdateService unchanged; the
    /// five-minute timeout bounds every request, and checks add their own shorter deadline on top.
    /// </summary>
    private readonly HttpClient _http=new(new HttpClientHandler { AllowAutoRedirect=false }){Timeout=TimeSpan.FromMinutes(5)};
    private readonly CancellationTokenSource _closing=new();
    private readonly SemaphoreSlim _gate=new(1,1);
    private bool _disposed,_busy;
    private UpdateManifest? _release;
    private string _message="As novas versões são verificadas a cada abertura.";
    private bool _hasNotice;
    private string _details="";
    public string Message{get=>_message;private set=>Set(ref _message,value);}
    public bool HasNotice{get=>_hasNotice;private set=>Set(ref _hasNotice,value);}
    public bool CanInstall=>_release is not null&&!_busy;
    public string Details{get=>_details;private set=>Set(ref _details,value);}
    public async Task CheckAsync(bool manual=false)
    {
        // WaitAsync(0) returns false at once if a check or install holds the gate, so overlapping
        // calls are dropped, not queued.
        if(_disposed||!await _gate.WaitAsync(0))return;
        try
        {
            var service=new UpdateService(_http);
            var version=typeof(App).Assembly.GetName().Version;
            // Linked to the closing token, so either disposal or the 15-second limit below cancels
            // the check.
            using var deadline=CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            var release=await service.CheckAsync(version,deadline.Token);
            // Dispose may have run during the await, so no state is touched afterwards.
            if(_disposed)return;
            _release=release;
            Changed(nameof(CanInstall));
            if(release is null)
            {
                Message="Nenhuma versão mais nova disponível no site oficial.";
                // Automatic checks that find nothing stay silent; only a manual check raises the
                // notice.
                if(manual)HasNotice=true;
                return;
            }
            Message="Nova atualização disponível · versão "+release.Version;
            Details=release.Notes;
            HasNotice=true;
        }
        catch(OperationCanceledException)
        {
            if(manual&&!_disposed)
            {
                Message="A consulta demorou demais. Tente novamente depois.";
                HasNotice=true;
            }
        }
        catch(Exception ex)
        {
            if(_disposed)return;
            new SafeLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GaldaDex","logs")).Write("update.check.failure",ex);
            // Background failures are shown only when a notice is already visible, so an existing
            // notice is replaced rather than left stale; manual checks always report.
            if(manual||HasNotice)
            {
                Message="Não foi possível verificar ou validar a atualização. Tente novamente mais tarde.";
                HasNotice=true;
            }
        }
        finally{_gate.Release();}
    }
    public void Dismiss()=>HasNotice=false;
    public async Task InstallAsync(Window owner)
    {
        if(_disposed||!await _gate.WaitAsync(0))return;
        try
        {
            if(_release is null)return;
            _busy=true;Changed(nameof(CanInstall));
            var release=_release;
            Message="Baixando e verificando atualização…";HasNotice=true;
            var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GaldaDex","updates");
            var installer=await new UpdateService(_http).DownloadAsync(release,typeof(App).Assembly.GetName().Version,folder,_closing.Token);
            // The downloaded installer's signature is checked before the user is asked anything;
            // on failure _release is kept, so CanInstall becomes true again in finally.
            if(!await Task.Run(()=>InstallerTrust.IsTrustedUpdate(installer,Environment.ProcessPath),_closing.Token))
            {
                Message="A assinatura digital do instalador não pôde ser confirmada. A instalação foi bloqueada.";
                return;
            }
            if(_disposed)return;
            if(MessageBox.Show(owner,"A atualização foi verificada. O player será fechado para instalar. Seus acessos, favoritos e configurações serão preservados. Continuar?","Atualizar Área41 Connecta",MessageBoxButton.YesNo,MessageBoxImage.Information)!=MessageBoxResult.Yes)
            {
                Message="Nova atualização disponível · versão "+release.Version;
                return;
            }
            // The file is hashed again and its size compared with the manifest right before
            // launch, after the dialog, so the file that runs matches the one that was verified.
            await using(var stream=File.OpenRead(installer))
            {
                // Convert.ToHexString produces uppercase hex, so the comparison ignores case to
                // accept a manifest hash written in either case.
                if(stream.Length!=release.SizeBytes||!Convert.ToHexString(await SHA256.HashDataAsync(stream,_closing.Token)).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Integridade inválida.");
            }
            // The signature is confirmed a second time on the same file that was just hashed.
            if(!await Task.Run(()=>InstallerTrust.IsTrustedUpdate(installer,Environment.ProcessPath),_closing.Token))throw new InvalidDataException("Assinatura inválida.");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer){Arguments="/SILENT /NORESTART",UseShellExecute=true});
            // The app closes once the installer starts, as the confirmation dialog announced.
            Application.Current.Shutdown();
        }
        catch(Exception)
        {
            // Any failure ends here, including cancellation by Dispose and the integrity
            // exceptions thrown above.
            Message="Não foi possível instalar. Baixe a versão pelo site oficial.";HasNotice=true;
        }
        finally
        {
            // Runs on every early return as well, so the busy flag and the gate are always
            // released.
            _busy=false;Changed(nameof(CanInstall));_gate.Release();
        }
    }
    public void Dispose(){_disposed=true;_closing.Cancel();_http.Dispose();}
    public static AppUpdateController Current{get;}=new();
}
