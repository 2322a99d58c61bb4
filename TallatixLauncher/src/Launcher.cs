/*
 * Runs the desktop client launcher. It validates the command line, allows one interactive launcher
 * per logon session, and holds an exclusive lock file while it loads or creates a DPAPI-protected
 * enrollment. It then starts the desktop shell and device agent as child processes, passing their
 * tokens through environment variables. When the build pins a native login profile, a
 * NativeSessionCoordinator owns the enrollment state and a NativeSessionPipe lets the shell drive
 * login, device registration and updates; otherwise the enrollment is read from disk at each
 * start. Update entry points are found by reflection on RemoteUpdate. Device-agent stderr is
 * filtered against a fixed code list, logged, and later used to explain why a device exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
internal static class Launcher{
/// <summary>
/// Resolved once during type initialization with the matching unified pair. Every config file, lock
/// file, log and enrollment file below is placed under
/// %LOCALAPPDATA%\TallatixUnifiedClientCandidate.
/// </summary>
private static readonly string Root = ResolveEnrollmentRoot(true, "TallatixUnifiedClientCandidate");
    private static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
    /// <summary>
    /// Secondary DPAPI entropy. SaveEnrollment, LoadEnrollment, StartSavedDevice and
    /// StartSavedShell must all pass the same bytes, or Unprotect fails on data written by another
    /// of them.
    /// </summary>
    private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("Tallatix2.enterprise-candidate.v1");
    /// <summary>
    /// WriteConfig can run on the UI thread and on thread-pool threads (the cold start below), so
    /// writes to device.json and shell.json are serialized to avoid interleaved file contents.
    /// </summary>
    private static readonly object ConfigWriteLock=new object();
    /// <summary>
    /// Stderr callbacks from device-agent processes arrive on pool threads. This lock keeps
    /// appended error-log lines whole.
    /// </summary>
    private static readonly object DeviceErrorLogLock = new object();
    /// <summary>
    /// Allow-list of stop codes the device agent may report. RecordDeviceError matches only an
    /// exact, ordinal entry from this set, so any other text after the stop prefix is neither
    /// logged nor forwarded.
    /// </summary>
    private static readonly HashSet<string> DeviceErrorCodes=new HashSet<string>(StringComparer.Ordinal){"action_backpressure","capture_closed","capture_initialization_failed","capture_revision_missing","capture_source_changed","capture_source_unavailable","capture_stamp_missing","capture_state_rejected","capture_time_missing","capture_unavailable","channel_fence_mismatch","config_too_large","config_unreadable","connect_failed","connect_timeout","client_update_required","link_refused","account_signed_in_elsewhere","device_clock_unavailable","device_token_missing","encoder_failed","entropy_unavailable","frame_encode_failed","frame_transport_limit","frame_worker_failed","frames_disconnected","frames_heartbeat_timeout","input_worker_closed","invalid_capture","invalid_capture_state_acknowledgement","invalid_config","invalid_device_token","invalid_endpoint","invalid_frame_acknowledgement","invalid_identity","invalid_probe_duration","invalid_protocol_message","invalid_session_welcome","keyframe_rejected","link_disconnected","link_grace_expired","link_resume_refused","link_timeout","missing_config_path","missing_probe_duration","native_sampling_frame_mismatch","probe_duration_requires_probe_mode","probe_no_acknowledged_frames","probe_rejected_action","probe_requires_loopback","probe_stats_unavailable","protocol_encode_failed","release_not_available","temporal_channel_closed","temporal_frame_rejected","temporal_state_poisoned","tls_required","unsupported_native_cursor_resource","usage_config_path_and_optional_allow_loopback_development","wgc_stream_ended"};
    /// <summary>
    /// Non-null only when a native login profile is present. When it is null, StartSavedShell reads
    /// the app token from disk and Start adds no pipe variables to the shell environment.
    /// </summary>
    private static NativeSessionPipe sessionPipe;
    /// <summary>
    /// Both are disposed at the normal end of Main and again in its finally block. Each is nulled
    /// after disposal so the second pass skips it.
    /// </summary>
    private static IDisposable refreshTimer, updateTrigger;
    /// <summary>
    /// Set by StartSavedDeviceCore just before an agent launch. HasProcessPanicRecord and
    /// ReadDeviceFailureReason use it to find that device's diagnostic folder under
    /// LocalAppData\Tallatix2.
    /// </summary>
    private static string activeDeviceId;
    /// <summary>
    /// Length of the agent's client-device-errors.jsonl when the current agent was started.
    /// ReadDeviceFailureReason reads only the bytes after it, so lines from earlier runs are not
    /// mistaken for this run's failure.
    /// </summary>
    private static long activeDeviceErrorsOffset;
    /// <summary>
    /// 0 or 1, accessed only through Interlocked. RecordDeviceError sets it to 1 when the agent
    /// stops with client_update_required; DeviceUpdateRequired reads it.
    /// </summary>
    private static int updateRequired;
/// <summary>
/// Both the flag and the name must agree. For example (true, "TallatixUnifiedClientCandidate")
/// resolves to %LOCALAPPDATA%\TallatixUnifiedClientCandidate, while any other pairing throws
/// InvalidDataException.
/// </summary>
internal static string ResolveEnrollmentRoot(bool unified,string stateName){string t=unified?"TallatixUnifiedClientCandidate":"Tallatix2ClientCandidate";if(!string.Equals(stateName,t,StringComparison.Ordinal))throw new InvalidDataException();return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),t);}
/// <summary>
/// WinForms dialogs and Application.Run need a single-threaded apartment. Main's return value is
/// the process exit code, and each refusal path returns its own number.
/// </summary>
[STAThread]
private static int Main(string[] args){
    // Forces TLS 1.2 for every HttpWebRequest made in this process. Cached DNS results expire
    // after 5 seconds and idle connections are dropped after 15 seconds, so later Api calls
    // resolve and connect again soon after the network changes.
    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    ServicePointManager.DnsRefreshTimeout = 5000;
    ServicePointManager.MaxServicePointIdleTime = 15000;
    // Checked before the session and interactivity tests, so this diagnostic can run from a
    // non-interactive console. It prints one JSON line and exits.
    if(args.Length==1&&args[0]=="--update-diagnostic-check")return RunRemoteUpdateDiagnosticCheck();
    // Maps each update flag to (worker, recover): --check-updates gives (false,false),
    // --update-worker gives (true,false), --repair-last-update gives (false,true) and
    // --repair-update-worker gives (true,true).
    if(args.Length==1 && (args[0]=="--check-updates"||args[0]=="--update-worker"||args[0]=="--repair-last-update"||args[0]=="--repair-update-worker"))return RunRemoteUpdate(args[0]=="--update-worker"||args[0]=="--repair-update-worker",args[0]=="--repair-last-update"||args[0]=="--repair-update-worker");
    var startupIndex=Array.IndexOf(args,"--startup");
    var startupStart=startupIndex>=0;
    // Automatic start covers both "--startup --automatic" in either order and a bare "--startup".
    // With the bare form the length test is true because "--startup" is the only argument.
    var startupAutomatic=startupStart&&(Array.IndexOf(args,"--automatic")>=0||args.Length==1);
    var register=args.Length==1&&args[0]=="--register";
    var forgetLocal=args.Length==1&&args[0]=="--forget-local";
    var checkPrerequisites=args.Length==1&&args[0]=="--check-prerequisites";
    // Accepted forms are: no arguments; exactly one of --register, --forget-local or
    // --check-prerequisites; --startup alone; or --startup with --automatic. Anything else returns
    // 87. For example, "--startup --foo" fails because startupAutomatic is false, "--register x"
    // fails because register needs a single argument, and --automatic without --startup is
    // refused.
    if(args.Length>0&&!startupStart&&!register&&!forgetLocal&&!checkPrerequisites||startupStart&&(!startupAutomatic||args.Length!=(Array.IndexOf(args,"--automatic")>=0?2:1))||Array.IndexOf(args,"--automatic")>=0&&!startupStart)return 87;
    // Refuses session 0 and non-interactive processes before any window, mutex or file is touched.
    if(Process.GetCurrentProcess().SessionId==0||!Environment.UserInteractive)return 1633;
    // Reports prerequisites through the exit code only, with no dialog: 0 when Check returns null,
    // 0x13EC when something is missing.
    if(checkPrerequisites){
        var missing=Prerequisites.Check();
        if(missing!=null)return 0x13EC;
        return 0;
    }
    Application.EnableVisualStyles();
    bool first;
    // A Local\ mutex is scoped to the logon session, so each signed-in user can run one launcher.
    // The using keeps ownership for the whole of Main.
    using(new Mutex(true,"Local\\Tallatix2CandidateLauncher",out first)){
        // A second instance never starts anything. A startup launch exits quietly. A plain launch
        // first asks the running client to show chat and shows the first message only if that
        // fails. --register or --forget-local always gets the second message. All three cases
        // return 1618.
        if(!first){if(!startupStart){if(args.Length!=0||!RunningClient.ActivateChat())ClientDialog.Show(args.Length==0?"启程已经在运行。请从系统托盘菜单打开聊天窗口。":"启程已在运行。更改设备登记前，请先退出当前客户端。","启程",MessageBoxButtons.OK,MessageBoxIcon.Information);}return 1618;}
        try{
            var prerequisites=Prerequisites.Check();
            // --forget-local skips the prerequisite test entirely. A startup launch only lists
            // what is missing and exits; an interactive launch offers installation and continues
            // only if EnsureInstalled reports success.
            if(!forgetLocal&&prerequisites!=null){if(startupStart){Prerequisites.ShowMissing(prerequisites,false);return 0x13EC;}if(!Prerequisites.EnsureInstalled(false))return 0x13EC;}
            // Creates Root and resets its ACL before any file inside it is opened or created.
            NativeFeedback.Save(ProtectDirectory);
            // The exclusive share mode keeps this file locked while the session runs. Another
            // process opening it fails with an IOException, which the outer catch logs and
            // reports.
            using(new FileStream(Path.Combine(Root,"session-owner.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
                if(forgetLocal){Forget();return 0;}
                var path=Path.Combine(Root,"enrollment.dpapi");
                // A native profile is loaded only when the build carries a pinned profile hash.
                // NativeProfile checks native-login.json against that hash.
                var nativeData=string.IsNullOrEmpty(NativeProfileHash())?null:NativeProfile();
                var authenticationPending=!File.Exists(path);
                // First run has no enrollment file. An automatic start exits quietly. Without a
                // native profile there is no way to enroll, so the launch fails. Otherwise a
                // pending enrollment is saved so the load below always reads from disk.
                if(authenticationPending){if(startupStart)return 0;if(nativeData==null)throw new InvalidDataException();var pending=CreatePendingEnrollment(nativeData);NativeFeedback.Save(()=>SaveEnrollment(path,pending));}
                var data=NativeFeedback.Run("persistence",()=>LoadEnrollment(path));
                if(nativeData!=null){
                    // Three saved shapes count as belonging to the pinned profile: a pending
                    // registration with the same profile hash and endpoint; a saved email_auth
                    // under the same endpoint whose authority passes ValidateSavedAuthority; or a
                    // logged-out state with the same hash. A missing key, a failed cast or a
                    // failed validation leaves same false.
                    var same=false;try{if(data.ContainsKey("registration_pending")&&Convert.ToBoolean(data["registration_pending"])&&data.ContainsKey("profile_sha256")&&(string)data["profile_sha256"]==nativeData.Hash&&(string)data["endpoint"]==nativeData.Endpoint.AbsoluteUri)same=true;else if(data.ContainsKey("email_auth")&&(string)data["endpoint"]==nativeData.Endpoint.AbsoluteUri){EmailLogin.ValidateSavedAuthority(nativeData,(Dictionary<string,object>)data["email_auth"]);same=true;}else if(data.ContainsKey("auth_state")&&(string)data["auth_state"]=="logged_out"&&data.ContainsKey("profile_sha256")&&(string)data["profile_sha256"]==nativeData.Hash)same=true;}catch{}
                    if(!same){
                        // A mismatch is treated as a migration only when the saved profile hash
                        // exists and differs. A missing hash, or an equal hash with a mismatched
                        // endpoint or authority, is refused: quietly at startup, otherwise with an
                        // exception.
                        var oldProfile=data.ContainsKey("profile_sha256")&&(string)data["profile_sha256"]!=nativeData.Hash;
                        if(!oldProfile){if(startupStart)return 0;throw new InvalidDataException();}
                        // The old enrollment is replaced by a fresh pending one with no device or
                        // account, marked profile_migration_pending, and saved before continuing.
                        data=CreatePendingEnrollment(nativeData);data["profile_migration_pending"]=true;NativeFeedback.Save(()=>SaveEnrollment(path,data));
                    }
                }else if(data.ContainsKey("email_login")&&Convert.ToBoolean(data["email_login"]))throw new InvalidDataException();
                // The coordinator gets callbacks for clock, persistence, refresh, renewal,
                // revocation and preflight. Renewal posts the current access token, the saved
                // generation and any renew_rotation_nonce to /v1/control/auth/renew, and rejects a
                // grant that fails ValidateAppGrant.
                NativeSessionCoordinator coordinator=null;if(nativeData!=null){coordinator=new NativeSessionCoordinator(data,EmailLogin.UnixNow,s=>SaveEnrollment(path,s),s=>EmailLogin.Refresh(nativeData,s),(s,a)=>{var r=Api(nativeData.Endpoint,"/v1/control/auth/renew",(string)s["user_token"],IdentityRenewBody(nativeData,a,Convert.ToInt64(s["generation"]),s.ContainsKey("renew_rotation_nonce")?s["renew_rotation_nonce"]as string:null));ValidateAppGrant(nativeData,r);return r;},s=>EmailLogin.Revoke(nativeData,s),()=>EmailLogin.Preflight(nativeData));
                 var desktopPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"aios-desktop-shell.exe");
                 // From here on data is the coordinator's snapshot rather than the dictionary read
                 // from disk. Later token clearing therefore affects only this copy.
                 sessionPipe=new NativeSessionPipe(coordinator,desktopPath,(s,m)=>LoginFromUi(nativeData,s,m),s=>RegisterDevice(nativeData,s),s=>UnregisterDevice(nativeData,s),()=>CreatePendingEnrollment(nativeData),TriggerRemoteUpdate,CancelRemoteUpdate);data=coordinator.Snapshot();}
                var development=Convert.ToBoolean(data["development"]);
                // The endpoint is validated again with the saved development flag, so a saved
                // plain-http endpoint is accepted only for a loopback development setup.
                var endpoint=ValidateEndpoint((string)data["endpoint"],development); var device=(string)data["device_id"]; var tenant=(string)data["tenant_id"];
                // device.json carries no token. Tokens reach the child processes only through
                // environment variables set in Start.
                WriteConfig("device.json",new{app_server=endpoint.ToString().TrimEnd('/'),tenant_id=tenant,device_id=device});
                var identityIssuer=data.ContainsKey("email_login")&&Convert.ToBoolean(data["email_login"])?(nativeData!=null?nativeData.Issuer:NativeProfile().Issuer):null;
                var identityAccountBase=identityIssuer==null?null:(nativeData!=null?nativeData.AccountBase:NativeProfile().AccountBase);
                // The access_token key here holds the registration_pending flag, not a token.
                // startDeviceCore later rewrites shell.json with false once a device start is
                // attempted.
                WriteConfig("shell.json",new{app_server=endpoint.ToString().TrimEnd('/'),device_id=device,access_token=data.ContainsKey("registration_pending")&&Convert.ToBoolean(data["registration_pending"]),identity_issuer=identityIssuer,identity_account_base=identityAccountBase});
                // Consumed once, so only the first shell start after an update relaunch opens chat
                // for that reason.
                var relaunchShowChat=RemoteUpdate.ConsumeRelaunchShowChat();
                // The first shell start opens chat only when relaunchShowChat is set. Any later
                // restart through the context opens chat every time.
                var firstShellStart=true;
                BackgroundUpdateTrigger updateRunner=null;
                var sessionUpdateChecked=0;
                // Set to 1 once anything makes the automatic cold start obsolete: sign-in,
                // sign-out, a user-requested start, a settled device or shell stop, or the message
                // loop ending. The queued cold start checks it before each step.
                var coldStartCancelled=0;
                // Wraps RecordLifetime so that a device_stop_settled or shell_stop_settled event
                // also cancels a cold start that has not yet launched the agent.
                Action<ClientLifetimeEvent> recordStartupLifetime=e=>{if(e!=null&&(e.Operation=="device_stop_settled"||e.Operation=="shell_stop_settled"))Interlocked.Exchange(ref coldStartCancelled,1);RecordLifetime(e);};
                using(var lifetime=new DeviceLifetime(recordStartupLifetime,null,ReadDeviceFailureReason)){
                    // The shell-start callback decides openChat and clears both flags before
                    // starting, so a failed first start still counts as the first one.
                    using(var context=new DeviceContext(lifetime,()=>{var openChat=!firstShellStart||relaunchShowChat;firstShellStart=false;relaunchShowChat=false;return StartSavedShell(path,development,openChat);},TriggerRemoteUpdate,()=>RunRemoteUpdate(false,true),()=>DeviceUpdateRequired,()=>{if(RemoteUpdate.HasDeferredAutoInstall()&&updateRunner!=null)updateRunner.Trigger();},true)){
                        // The dispatcher is assigned here because lifetime must exist before the
                        // context that owns Post. A shell exit cancels any email login still
                        // waiting for a reply.
                        lifetime.Dispatcher=context.Post;lifetime.ShellExited+=EmailLogin.CancelPending;
                        // Reads the newest enrollment (the coordinator snapshot, or disk without
                        // one) and refuses to start while registration is pending.
                        Func<string,bool,Process>startDeviceCore=(startKind,runBeforeDeviceStart)=>{var saved=coordinator==null?LoadEnrollment(path):coordinator.Snapshot();if(RegistrationPending(saved))throw new DeviceAuthorizationRequiredException();
                            var runtimeEndpoint=ValidateEndpoint((string)saved["endpoint"],Convert.ToBoolean(saved["development"])).ToString();var runtimeTenant=(string)saved["tenant_id"];var runtimeDevice=(string)saved["device_id"];
                            // With runBeforeDeviceStart, the coordinator rotates the device token
                            // through /v1/control/devices/{id}/rotate first. A false result means
                            // the session can no longer authorize a device, so the start is
                            // abandoned with a login-required exception.
                            if(coordinator!=null&&runBeforeDeviceStart){if(!coordinator.BeforeDeviceStart(s=>Api(nativeData.Endpoint,"/v1/control/devices/"+Uri.EscapeDataString((string)s["device_id"])+"/rotate",(string)s["user_token"],DeviceRotateBody(s))))throw new SessionLoginRequiredException();
                            // The snapshot is re-read because rotation replaces the device token
                            // and possibly other state.
                            saved=coordinator.Snapshot();}
                            WriteConfig("device.json",new{app_server=runtimeEndpoint.TrimEnd('/'),tenant_id=runtimeTenant,device_id=runtimeDevice});
                            WriteConfig("shell.json",new{app_server=runtimeEndpoint.TrimEnd('/'),device_id=runtimeDevice,access_token=false,identity_issuer=identityIssuer,identity_account_base=identityAccountBase});
                            // The coordinator path passes the in-memory snapshot with the freshly
                            // rotated token. The other path decrypts the file again and checks it
                            // against the same runtime values.
                            return coordinator!=null?StartSavedDeviceFromSnapshot(path,saved,development,runtimeEndpoint,runtimeTenant,runtimeDevice,startKind):StartSavedDevice(path,development,runtimeEndpoint,runtimeTenant,runtimeDevice,startKind);};
                        // User-initiated and sign-in starts always rotate before launching.
                        Func<string,Process>startDevice=startKind=>startDeviceCore(startKind,true);
                        // With a coordinator, a background update runs only when the session
                        // reports status "ready". A session lookup that throws, returns null or
                        // returns another status skips this trigger.
                        updateRunner=new BackgroundUpdateTrigger(()=>{if(coordinator!=null){Dictionary<string,object> current;try{current=coordinator.Session(false,-1);}catch{return;}if(current==null||Convert.ToString(current["status"])!="ready")return;}TriggerBackgroundRemoteUpdate();});updateTrigger=updateRunner;
                        // Sign-out re-arms the once-per-session update check. Sign-in triggers it
                        // only the first time after that, because of the CompareExchange from 0 to
                        // 1.
                        if(sessionPipe!=null){sessionPipe.SignedOut=()=>{Interlocked.Exchange(ref coldStartCancelled,1);Interlocked.Exchange(ref sessionUpdateChecked,0);context.SignOut();};sessionPipe.SignedIn=()=>{Interlocked.Exchange(ref coldStartCancelled,1);context.SignIn(startDevice);if(Interlocked.CompareExchange(ref sessionUpdateChecked,1,0)==0)updateRunner.Trigger();};sessionPipe.StartDeviceRequested=()=>{Interlocked.Exchange(ref coldStartCancelled,1);return lifetime.StartDeviceForUser(startDevice);};sessionPipe.ReadDeviceStatus=()=>lifetime.DeviceStatus();sessionPipe.TaskRunningChanged=context.SetTaskRunning;}
                        // The shell is opened before any device start, so the UI appears even if
                        // the device later fails.
                        context.OpenShell();
                        // Cold start runs on a pool thread only for an enrollment that is neither
                        // pending nor logged out. It rotates once, then the first StartDevice
                        // attempt skips rotation while retries rotate again. The cancellation flag
                        // is re-checked after rotation and inside the first attempt. Every
                        // exception is swallowed, so a failed cold start leaves the shell running.
                        if(!data.ContainsKey("registration_pending")&&(!data.ContainsKey("auth_state")||(string)data["auth_state"]!="logged_out")){var initialStartKind=startupAutomatic?"automatic":"user";ThreadPool.QueueUserWorkItem(delegate{try{if(Interlocked.CompareExchange(ref coldStartCancelled,0,0)!=0)return;if(coordinator!=null){var saved=coordinator.Snapshot();if(RegistrationPending(saved)||saved.ContainsKey("auth_state")&&(string)saved["auth_state"]=="logged_out")return;if(!coordinator.BeforeDeviceStart(s=>Api(nativeData.Endpoint,"/v1/control/devices/"+Uri.EscapeDataString((string)s["device_id"])+"/rotate",(string)s["user_token"],DeviceRotateBody(s))))return;}if(Interlocked.CompareExchange(ref coldStartCancelled,0,0)!=0||lifetime.DeviceRunning)return;int firstAttempt=0;lifetime.StartDevice(kind=>{if(Interlocked.Exchange(ref firstAttempt,1)==0){if(Interlocked.CompareExchange(ref coldStartCancelled,0,0)!=0)throw new OperationCanceledException();return startDeviceCore(kind,false);}return startDeviceCore(kind,true);},initialStartKind);}catch(OperationCanceledException){}catch(ObjectDisposedException){}catch(InvalidOperationException){}catch(SessionLoginRequiredException){}catch(DeviceAuthorizationRequiredException){}catch{}});}
                        // Clears the tokens from the startup copy. It is not used to start
                        // processes after this point.
                        data["device_token"]=null;data["user_token"]=null;
                        // BackgroundSessionRefresh records whether the last session check found
                        // status "ready". Its completion callback triggers the update check once
                        // per session only in that case. Without a coordinator the update check is
                        // triggered once immediately.
                        if(coordinator!=null){var initialRefreshFailed=0;var refresh=new BackgroundSessionRefresh(()=>{bool current=false;try{var session=coordinator.Session(false,-1);current=session!=null&&Convert.ToString(session["status"])=="ready";}catch{current=false;}Interlocked.Exchange(ref initialRefreshFailed,current?0:1);},()=>coordinator.RenewalAt(),EmailLogin.UnixNow,()=>{if(Interlocked.CompareExchange(ref initialRefreshFailed,0,0)==0&&Interlocked.CompareExchange(ref sessionUpdateChecked,1,0)==0)updateRunner.Trigger();});refreshTimer=refresh;if(sessionPipe!=null)sessionPipe.SessionChanged=reset=>refresh.Rearm(reset);}else if(Interlocked.CompareExchange(ref sessionUpdateChecked,1,0)==0)updateRunner.Trigger();
                        // Ending the message loop cancels any cold start still queued on the
                        // thread pool.
                        try{Application.Run(context);}finally{Interlocked.Exchange(ref coldStartCancelled,1);}
                    }
                }
                // Normal-exit cleanup. The outer finally repeats it for the exception path, and
                // nulling each field keeps that second pass from disposing twice.
                if(updateTrigger!=null){updateTrigger.Dispose();updateTrigger=null;}
                if(refreshTimer!=null){refreshTimer.Dispose();refreshTimer=null;}
                if(sessionPipe!=null){sessionPipe.Dispose();sessionPipe=null;}return 0;
            }
        }catch(Exception error){var log=InstallerFailureLog.Write("launcher-first-start",1,error);var message=NativeFeedback.Text(error,"startup").TrimEnd('。')+"；诊断日志："+log+"。";ClientDialog.Show(message,"启程",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}
        finally{if(updateTrigger!=null){updateTrigger.Dispose();updateTrigger=null;}if(refreshTimer!=null){refreshTimer.Dispose();refreshTimer=null;}if(sessionPipe!=null){sessionPipe.Dispose();sessionPipe=null;}}
    }
}
/// <summary>
/// RemoteUpdate methods are found by name through reflection. A missing Trigger method yields
/// "disabled", and any exception from the invoked method, which surfaces as a
/// TargetInvocationException, yields "failed".
/// </summary>
internal static string TriggerRemoteUpdate(){var type=typeof(Launcher).Assembly.GetType("RemoteUpdate",false);var method=type==null?null:type.GetMethod("Trigger",BindingFlags.NonPublic|BindingFlags.Static);try{return method==null?"disabled":(string)method.Invoke(null,null);}catch{return "failed";}}
/// <summary>
/// Same lookup as TriggerRemoteUpdate but for TriggerBackground. RecordDeviceError and the
/// background trigger call it and ignore its string result.
/// </summary>
internal static string TriggerBackgroundRemoteUpdate(){var type=typeof(Launcher).Assembly.GetType("RemoteUpdate",false);var method=type==null?null:type.GetMethod("TriggerBackground",BindingFlags.NonPublic|BindingFlags.Static);try{return method==null?"disabled":(string)method.Invoke(null,null);}catch{return "failed";}}
/// <summary>
/// Unlike the triggers, a missing Cancel method reports "failed" rather than "disabled".
/// </summary>
internal static string CancelRemoteUpdate(){var type=typeof(Launcher).Assembly.GetType("RemoteUpdate",false);var method=type==null?null:type.GetMethod("Cancel",BindingFlags.NonPublic|BindingFlags.Static);try{return method==null?"failed":(string)method.Invoke(null,null);}catch{return "failed";}}
/// <summary>
/// Falls back to UpdateNotice.Reason both when NoticeReason is absent and when invoking it throws.
/// </summary>
internal static string RemoteUpdateReason(string status){try{var type=typeof(Launcher).Assembly.GetType("RemoteUpdate",false);var method=type==null?null:type.GetMethod("NoticeReason",BindingFlags.NonPublic|BindingFlags.Static);return method==null?UpdateNotice.Reason(status) : (string)method.Invoke(null,new object[]{status});}catch{return UpdateNotice.Reason(status);}}
/// <summary>
/// Writes one JSON result line to the console. The exit code is 0 when the update channel is
/// absent, the method's own code when present, and 1 on any exception.
/// </summary>
private static int RunRemoteUpdateDiagnosticCheck(){
    try{
        var type=typeof(Launcher).Assembly.GetType("RemoteUpdate",false);
        var method=type==null?null:type.GetMethod("DiagnosticCheck",BindingFlags.NonPublic|BindingFlags.Static);
        if(method==null){Console.WriteLine("{\"schema\":\"tallatix.client-update-result.v1\",\"status\":\"disabled\",\"reason\":\"update_channel_disabled\"}");return 0;}
        return (int)method.Invoke(null,null);
    }catch{Console.WriteLine("{\"schema\":\"tallatix.client-update-result.v1\",\"status\":\"failed\",\"reason\":\"update_operation_unconfirmed\"}");return 1;}
}
/// <summary>
/// worker and recover come from Main's flag mapping. The invoked method's integer becomes the
/// process exit code.
/// </summary>
private static int RunRemoteUpdate(bool worker,bool recover=false){
    var type=typeof(Launcher).Assembly.GetType("RemoteUpdate",false);
    var method=type==null?null:type.GetMethod("Run",BindingFlags.NonPublic|BindingFlags.Static);
    // With no Run method, an information dialog reports the disabled channel along with the
    // installed version, and the process exits with 1625.
    if(method==null){ClientDialog.Show(UpdateNotice.Text("disabled",RemoteUpdate.InstalledVersion,null,"update_channel_disabled"),"启程更新",MessageBoxButtons.OK,MessageBoxIcon.Information);return 1625;}
    return (int)method.Invoke(null,new object[]{worker,recover});
}
    /// <summary>
    /// Refuses to proceed if Root is a reparse point (a junction or symbolic link), and checks this
    /// before creating it. The new ACL drops inheritance without copying inherited rules, makes the
    /// current user the owner, and grants full control only to that user, SYSTEM and
    /// Administrators, inherited by all children. It then refuses if any file directly in Root is a
    /// reparse point.
    /// </summary>
    private static void ProtectDirectory(){if(Directory.Exists(Root)&&(File.GetAttributes(Root)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException();Directory.CreateDirectory(Root);var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);var user=WindowsIdentity.GetCurrent().User;security.SetOwner(user);foreach(var sid in new[]{user,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.SetAccessControl(Root,security);foreach(var name in Directory.GetFiles(Root))if((File.GetAttributes(name)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException();}
    /// <summary>
    /// Only a bare origin is accepted: absolute, no user info, query or fragment, and path exactly
    /// "/". https always passes. http passes only in development with an IP-literal loopback host,
    /// so a host name such as localhost is refused even in development.
    /// </summary>
    private static Uri ValidateEndpoint(string text,bool development){Uri endpoint;if(!Uri.TryCreate(text,UriKind.Absolute,out endpoint)||endpoint.UserInfo!=""||endpoint.Query!=""||endpoint.Fragment!=""||endpoint.AbsolutePath!="/")throw new InvalidDataException();IPAddress address;var loopback=IPAddress.TryParse(endpoint.Host,out address)&&IPAddress.IsLoopback(address);if(endpoint.Scheme!="https"&&(!development||!loopback||endpoint.Scheme!="http"))throw new InvalidDataException();return endpoint;}
    // Returns true only for a well-formed small control-plane response. Release
    // absence has its own code, while arbitrary 403 remains terminal.
    private static bool ReleaseNotAvailable(HttpWebResponse failed){try{using(var reader=new StreamReader(failed.GetResponseStream())){var buffer=new char[4097];var total=0;int count;while(total<buffer.Length&&(count=reader.Read(buffer,total,buffer.Length-total))>0)total+=count;if(total>4096)return false;var value=Json.Deserialize<Dictionary<string,object>>(new string(buffer,0,total));object code,error;return (value.TryGetValue("code",out code)&&code as string=="release_not_available")||(value.TryGetValue("error",out error)&&error as string=="release_not_available");}}catch{return false;}}
    /// <summary>
    /// JSON client for the control plane. With a body the request is a POST, or the given method;
    /// without a body it is a GET, or the given method with zero length (as with DELETE). Redirects
    /// are disabled so a 3xx is treated as a captive portal. Both timeouts are 15 s. The payload is
    /// serialized once, so each fallback attempt sends the same bytes.
    /// </summary>
    internal static Dictionary<string,object> Api(Uri endpoint,string path,string token,object body,string method=null){
        var target=new Uri(endpoint,path);
        var payload=body!=null?Encoding.UTF8.GetBytes(Json.Serialize(body)):null;
        HttpWebResponse response;
        try{
            // SendWithFallback may call this factory more than once with a different proxy or with
            // keep-alive off. Each call therefore builds a fresh request.
            response=ResilientHttp.SendWithFallback(target,(proxy,noKeepAlive)=>{var request=(HttpWebRequest)WebRequest.Create(target);request.AllowAutoRedirect=false;request.Timeout=15000;request.ReadWriteTimeout=15000;request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;request.Proxy=proxy;if(noKeepAlive)request.KeepAlive=false;request.Method=payload==null?"GET":(method??"POST");if(payload!=null){request.ContentType="application/json";request.ContentLength=payload.Length;using(var stream=request.GetRequestStream()){stream.Write(payload,0,payload.Length);}}else if(method!=null){request.Method=method;request.ContentLength=0;}return (HttpWebResponse)request.GetResponse();});
        }catch(WebException error){
            var failed=error.Response as HttpWebResponse;
            if(failed!=null){
                var failedStatus=(int)failed.StatusCode;
                var failedType=(failed.ContentType??"").ToLowerInvariant();
                var failedHtml=failedType.Contains("text/html")||failedType.Contains("application/xhtml");
                // The release check reads the body, so it runs before the response is closed, and
                // only for non-HTML 403 responses.
                var releaseMissing=!failedHtml&&failedStatus==403&&ReleaseNotAvailable(failed);
                failed.Close();
                if(releaseMissing)throw new ReleaseNotAvailableException();
                // 407, 511, any 3xx, or an HTML page with 400, 401, 403 or 409 is treated as an
                // intercepting portal or proxy rather than a server verdict.
                if(failedStatus==407||failedStatus==511||(failedStatus>=300&&failedStatus<400)||failedHtml&&(failedStatus==400||failedStatus==401||failedStatus==403||failedStatus==409))throw new CaptivePortalException();
                // The same 401, 403 or 409 codes with a non-HTML body mean the server rejected the
                // token, so the caller must sign in again.
                if(!failedHtml&&(failedStatus==401||failedStatus==403||failedStatus==409))throw new SessionLoginRequiredException();
            }
            // Failures with no response (DNS, timeout, TLS) and all other status codes are
            // rethrown unchanged.
            throw;
        }
        // 204 yields an empty dictionary. Success codes with a 3xx, 511 or HTML body are still
        // treated as a portal, and only 200 and 201 are parsed. The buffer holds 65537 chars, so
        // reaching a 65537th char proves the body exceeds the 65536 limit and throws. The response
        // is closed on every path.
        try{if(response.StatusCode==HttpStatusCode.NoContent)return new Dictionary<string,object>();var status=(int)response.StatusCode;var type=(response.ContentType??"").ToLowerInvariant();var html=type.Contains("text/html")||type.Contains("application/xhtml");if((status>=300&&status<400)||status==511||html)throw new CaptivePortalException();if(response.StatusCode!=HttpStatusCode.OK&&response.StatusCode!=HttpStatusCode.Created)throw new InvalidDataException();using(var reader=new StreamReader(response.GetResponseStream())){var buffer=new char[65537];var total=0;while(true){var count=reader.Read(buffer,total,buffer.Length-total);if(count==0)break;total+=count;if(total>65536)throw new InvalidDataException();}return Json.Deserialize<Dictionary<string,object>>(new string(buffer,0,total));}}finally{response.Close();}}
    /// <summary>
    /// GetRawConstantValue reads a const field's literal. A build without NativeOidcProfileSha256
    /// returns null, which turns native login off in Main.
    /// </summary>
    private static string NativeProfileHash(){var field=typeof(BuildInfo).GetField("NativeOidcProfileSha256");return field==null?null:(string)field.GetRawConstantValue();}
    private static NativeLoginProfile NativeProfile(){
        // Loads native-login.json from beside the executable and pins it to the build's hash.
        // Failures are tagged with the "configuration" feedback category.
        return NativeFeedback.Run("configuration",()=>EmailLogin.LoadPinnedProfile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"native-login.json"),NativeProfileHash()));
    }
    internal static Dictionary<string,object> IdentityExchangeBody(NativeLoginProfile profile,Dictionary<string,object> auth){
        // An exchange body is just {"context":"app"}, plus id_token when the provider requires it.
        var body=new Dictionary<string,object>{{"context","app"}};AddLogtoProof(profile,auth,body);return body;
    }

    internal static Dictionary<string,object> IdentityRenewBody(NativeLoginProfile profile,Dictionary<string,object> auth,long generation,string rotationNonce=null){
        // Renewal sends the current OIDC access token and the saved generation. The rotation nonce
        // is added only when it is non-empty.
        var body=new Dictionary<string,object>{{"oidc_access_token",auth["access_token"]},{"generation",generation}};
        if(!string.IsNullOrEmpty(rotationNonce))body["rotation_nonce"]=rotationNonce;
        AddLogtoProof(profile,auth,body);return body;
    }

    internal static Dictionary<string,object> DeviceRotateBody(Dictionary<string,object> state){
        // A missing device_token key throws KeyNotFoundException here before any request is made.
        var body=new Dictionary<string,object>{{"device_token",(string)state["device_token"]}};
        object nonce;
        // The nonce is sent only when it is a non-empty string. Any other stored value is left out
        // of the body.
        if(state.TryGetValue("device_rotation_nonce",out nonce)&&nonce is string&&!string.IsNullOrEmpty((string)nonce))body["rotation_nonce"]=nonce;
        return body;
    }

    private static void AddLogtoProof(NativeLoginProfile profile,Dictionary<string,object> auth,Dictionary<string,object> body){
        // Only the "logto" provider needs the extra proof. Every other provider leaves the body
        // unchanged.
        if(profile.Provider!="logto")return;
        // A missing, non-string or blank id_token throws, so no request is sent without the proof.
        object idToken;if(!auth.TryGetValue("id_token",out idToken)||!(idToken is string)||string.IsNullOrWhiteSpace((string)idToken))throw new InvalidDataException();
        body["id_token"]=idToken;
    }
    internal static Dictionary<string,object> ExchangeEmailIdentity(NativeLoginProfile profile,Dictionary<string,object> auth){
        // The email login's OIDC access token is the bearer for the exchange. The returned grant
        // is checked before the caller can store it.
        var grant=Api(profile.Endpoint,"/v1/control/auth/exchange",(string)auth["access_token"],IdentityExchangeBody(profile,auth));
        ValidateAppGrant(profile,grant);return grant;
    }
    internal static void ValidateAppGrant(NativeLoginProfile profile,Dictionary<string,object> grant){
        // A grant is accepted only for role "user", context "app" and the profile's own region. A
        // missing key throws KeyNotFoundException instead of returning.
        if((string)grant["role"]!="user"||(string)grant["region"]!=profile.Region||(string)grant["context"]!="app")throw new InvalidDataException();
    }
    private static void SaveEnrollment(string destination,Dictionary<string,object> enrollment){
        var plain=Encoding.UTF8.GetBytes(Json.Serialize(enrollment));
        // The temporary file sits next to the target so File.Replace and File.Move stay on one
        // volume. The random GUID keeps concurrent saves from colliding.
        var name=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        byte[] encrypted;
        try{
            encrypted=ProtectedData.Protect(plain,Entropy,DataProtectionScope.CurrentUser);
            // CreateNew fails rather than overwrite an existing file. Flush(true) pushes the
            // ciphertext to disk before the swap.
            using(var stream=new FileStream(name,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                stream.Write(encrypted,0,encrypted.Length);stream.Flush(true);
            }
            // File.Replace swaps the new file in for an existing enrollment. On first save the
            // file is simply moved into place.
            if(File.Exists(destination))File.Replace(name,destination,null);else File.Move(name,destination);
        }finally{
            // The plaintext bytes are zeroed whether or not encryption or the write succeeded.
            Array.Clear(plain,0,plain.Length);
            // Deletes the temporary file only when the replace or move did not consume it, that
            // is, after a failure.
            if(File.Exists(name))File.Delete(name);
        }
    }
    /// <summary>
    /// Decrypts with the same entropy and current-user scope as SaveEnrollment and zeroes the
    /// plaintext bytes after parsing. A file written by another Windows user fails to decrypt.
    /// </summary>
    private static Dictionary<string,object> LoadEnrollment(string path){var plain=ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser);try{return Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(plain));}finally{Array.Clear(plain,0,plain.Length);}}
    internal static Dictionary<string,object> CreatePendingEnrollment(NativeLoginProfile profile){
        // A null profile, a missing endpoint or an empty hash is refused, so a pending enrollment
        // is always bound to a pinned profile.
        if(profile==null||profile.Endpoint==null||string.IsNullOrEmpty(profile.Hash))throw new InvalidDataException();
        // The placeholder device id is "pending-" plus 32 hex digits. That prefix is how
        // UnregisterDevice recognizes ids that were never registered with the server.
        return new Dictionary<string,object>{{"endpoint",profile.Endpoint.AbsoluteUri},{"tenant_id","pending"},{"user_id","pending"},{"device_id","pending-"+Guid.NewGuid().ToString("N")},{"development",false},{"email_login",true},{"profile_sha256",profile.Hash},{"auth_state","login_required"},{"registration_pending",true},{"user_expires_at",0L}};
    }
    /// <summary>
    /// A missing key counts as not pending.
    /// </summary>
    private static bool RegistrationPending(Dictionary<string,object> saved){return saved.ContainsKey("registration_pending")&&Convert.ToBoolean(saved["registration_pending"]);}
    /// <summary>
    /// An account is known only when user_id is a non-blank string other than the "pending"
    /// placeholder.
    /// </summary>
    internal static bool AccountKnown(Dictionary<string,object> saved){object value;return saved!=null&&saved.TryGetValue("user_id",out value)&&value is string&&(string)value!="pending"&&!string.IsNullOrWhiteSpace((string)value);}
    internal static bool SameAccount(Dictionary<string,object> saved,Dictionary<string,object> next){
        // With no known saved account any next state matches, while a known account never matches
        // an unknown one.
        if(!AccountKnown(saved))return true;if(!AccountKnown(next))return false;
        object savedUser,savedTenant,nextUser,nextTenant;
        if(!saved.TryGetValue("user_id",out savedUser)||!next.TryGetValue("user_id",out nextUser)||(string)savedUser!=(string)nextUser)return false;
        if(!saved.TryGetValue("tenant_id",out savedTenant)||!next.TryGetValue("tenant_id",out nextTenant)||(string)savedTenant!=(string)nextTenant)return false;
        // A known save-time subject is part of the account binding and must match.
        object savedSubject;
        // A saved subject binds the account. For example, saved user A, tenant T, subject S
        // matched against A/T with no subject or a different one returns false. With no saved
        // subject, next's subject is ignored.
        if(saved.TryGetValue("identity_subject",out savedSubject)&&savedSubject is string&&!string.IsNullOrEmpty((string)savedSubject)){
            object nextSubject;if(!next.TryGetValue("identity_subject",out nextSubject)||!(nextSubject is string)||(string)savedSubject!=(string)nextSubject)return false;
        }
        return true;
    }
    private static Dictionary<string,object> BuildSwitchedEnrollment(
        NativeLoginProfile profile,
        Dictionary<string,object> grant,
        Dictionary<string,object> auth,
        Dictionary<string,object> me)
    {
        // Starts from a fresh pending enrollment, so the new account gets a new placeholder device
        // id and no device token or replaced_device_id from the previous account.
        var next=CreatePendingEnrollment(profile);
        next["tenant_id"]=(string)me["tenant_id"];
        next["user_id"]=(string)me["id"];
        // The login's subject is kept so SameAccount and later logins can detect a different
        // identity behind the same user id.
        next["identity_subject"]=auth["subject"];
        next["email_auth"]=auth;
        next["email_login"]=true;
        next["development"]=false;
        NativeSessionCoordinator.ApplyGrant(next,grant);
        // Set after ApplyGrant so the result stays pending whatever the grant contains.
        next["registration_pending"]=true;
        return next;
    }
    private static Dictionary<string,object> LoginSaved(NativeLoginProfile profile,Dictionary<string,object> saved,bool register){
        // Used only when the enrollment is already registered. The login result carries both the
        // app token and the email_auth block.
        var grant=EmailLogin.Login(profile,register);
        var auth=(Dictionary<string,object>)grant["email_auth"];
        // /v1/control/me must report a user with non-blank tenant and id. Failures are tagged with
        // the "regional" feedback category.
        var me=NativeFeedback.Run("regional",()=>Api(profile.Endpoint,"/v1/control/me",(string)grant["token"],null));if((string)me["role"]!="user"||string.IsNullOrWhiteSpace((string)me["tenant_id"])||string.IsNullOrWhiteSpace((string)me["id"]))throw NativeFeedback.At("regional",new InvalidDataException());
        // A different user, tenant or saved subject produces a switched enrollment that drops the
        // current device. Otherwise the grant is applied in place and the registered device is
        // kept.
        if((string)saved["user_id"]!=(string)me["id"]||(string)saved["tenant_id"]!=(string)me["tenant_id"]||(saved.ContainsKey("identity_subject")&&(string)saved["identity_subject"]!=(string)auth["subject"]))return BuildSwitchedEnrollment(profile,grant,auth,me);
        NativeSessionCoordinator.ApplyGrant(saved,grant);saved["email_auth"]=auth;return saved;
    }
    private static Dictionary<string,object> LoginFromUi(NativeLoginProfile profile,Dictionary<string,object> saved,string mode){
        // mode must be "login", "register" or "enroll". Only "register" asks EmailLogin to create
        // an account, and only "enroll" registers the device immediately.
        var register=mode=="register";
        var enroll=mode=="enroll";
        if(mode!="login"&&!register&&!enroll)throw new InvalidDataException();
        // Enroll is refused for an already registered device. Login and register on a registered
        // device go through LoginSaved.
        if(!RegistrationPending(saved)){if(enroll)throw new InvalidDataException();return LoginSaved(profile,saved,register);}
        // A pending enrollment must still belong to the pinned profile, both by hash and by
        // endpoint, before a login is stored into it.
        if((string)saved["profile_sha256"]!=profile.Hash||(string)saved["endpoint"]!=profile.Endpoint.AbsoluteUri)throw new InvalidDataException();
        var login=EmailLogin.Login(profile,register);
        var auth=(Dictionary<string,object>)login["email_auth"];
        var me=NativeFeedback.Run("regional",()=>Api(profile.Endpoint,"/v1/control/me",(string)login["token"],null));
        if((string)me["role"]!="user"||string.IsNullOrWhiteSpace((string)me["tenant_id"])||string.IsNullOrWhiteSpace((string)me["id"]))throw NativeFeedback.At("regional",new InvalidDataException());
        // A switch is possible only when the pending enrollment already names an account. A
        // pending enrollment without one simply adopts the new account.
        bool switched=AccountKnown(saved)&&((string)saved["user_id"]!=(string)me["id"]||(string)saved["tenant_id"]!=(string)me["tenant_id"]||(saved.ContainsKey("identity_subject")&&(string)saved["identity_subject"]!=(string)auth["subject"]));
        // A switch deliberately carries no prior device/app authority.
        var response=switched?BuildSwitchedEnrollment(profile,login,auth,me):new Dictionary<string,object>(saved);
        // The same-account path copies the saved dictionary, so the caller's state is untouched
        // until it stores the result.
        if(!switched){
            response["tenant_id"]=(string)me["tenant_id"];response["user_id"]=(string)me["id"];response["identity_subject"]=auth["subject"];response["email_auth"]=auth;response["email_login"]=true;response["development"]=false;
            NativeSessionCoordinator.ApplyGrant(response,login);response["registration_pending"]=true;
        }
        // Enroll registers through the new user token in the same call. A registration failure
        // propagates and nothing is returned.
        if(enroll) RegisterDevice(profile,response);
        return response;
    }
    // Lowercase fixed-length device hash. MachineGuid itself stays local.
    internal static string MachineFingerprint(){
        // The 64-bit registry view makes a 32-bit process read the real MachineGuid instead of a
        // redirected key.
        try{
            using(var key=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64))
            using(var cryptography=key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){
                var value=cryptography==null?null:cryptography.GetValue("MachineGuid") as string;
                if(string.IsNullOrWhiteSpace(value))return null;
                using(var digest=SHA256.Create()){
                    // The GUID is trimmed and lowercased and given a fixed prefix before hashing.
                    // Different casing of the same GUID therefore yields the same 64 hex
                    // characters.
                    var hash=digest.ComputeHash(Encoding.UTF8.GetBytes("tallatix-machine-v1:"+value.Trim().ToLowerInvariant()));
                    var text=new StringBuilder(64);foreach(var item in hash)text.Append(item.ToString("x2"));return text.ToString();
                }
            }
        }catch{return null;}
    }
    internal static Dictionary<string,object> RegisterDevice(NativeLoginProfile profile,Dictionary<string,object> state){
        // Registration needs a pending state with a known account. That account's user_token is
        // the bearer.
        if(!RegistrationPending(state)||!AccountKnown(state))throw new InvalidDataException();
        string replaces=state.ContainsKey("replaced_device_id")?state["replaced_device_id"]as string:null;
        // The label is the Windows machine name. "replaces" names the device this one succeeds,
        // left by UnregisterDevice. Both it and the fingerprint are sent only when present.
        var body=new Dictionary<string,object>{{"label",Environment.MachineName}};if(!string.IsNullOrEmpty(replaces))body["replaces"]=replaces;
        var fingerprint=MachineFingerprint();if(!string.IsNullOrEmpty(fingerprint))body["machine_fingerprint"]=fingerprint;
        var response=NativeFeedback.Run("registration",()=>Api(profile.Endpoint,"/v1/control/devices",(string)state["user_token"],body));
        var access=(Dictionary<string,object>)response["token"];
        // Ready means exactly one device id and its matching bearer are installed.
        var deviceId=(string)response["device_id"];
        // A blank device id, a token role other than "device", or an expiry not later than now is
        // rejected, and the state is left unchanged.
        if(string.IsNullOrWhiteSpace(deviceId)||(string)access["role"]!="device"||Convert.ToInt64(access["expires_at"])<=EmailLogin.UnixNow())throw NativeFeedback.At("registration",new InvalidDataException());
        state["device_id"]=deviceId;
        state["device_token"]=(string)access["token"];state["device_expires_at"]=Convert.ToInt64(access["expires_at"]);
        state.Remove("device_rotation_pending");
        state.Remove("device_rotation_nonce");
        // The state dictionary is changed in place and returned. Clearing the rotation, pending
        // and replacement keys leaves a plain registered device.
        state.Remove("registration_pending");state.Remove("replaced_device_id");return state;
    }
    internal static Dictionary<string,object> UnregisterDevice(NativeLoginProfile profile,Dictionary<string,object> state){
        // Only a registered device can be removed on the server.
        if(RegistrationPending(state))throw new InvalidDataException();
        var removed=(string)state["device_id"];
        // The DELETE is sent before any local change, so a server failure leaves the state
        // untouched.
        NativeFeedback.Run("device",()=>Api(profile.Endpoint,"/v1/control/devices/"+Uri.EscapeDataString(removed),(string)state["user_token"],null,"DELETE"));
        // Only a real server id is remembered for the next registration's "replaces" field. A
        // placeholder id is never sent.
        if(!removed.StartsWith("pending-",StringComparison.Ordinal))state["replaced_device_id"]=removed;
        // A new placeholder id and registration_pending return the state to enrollment, ready for
        // RegisterDevice.
        state["device_id"]="pending-"+Guid.NewGuid().ToString("N");state["registration_pending"]=true;
        state.Remove("device_token");state.Remove("device_expires_at");
        state.Remove("device_rotation_pending");state.Remove("device_rotation_nonce");
        return state;
    }
    /// <summary>
    /// Rewrites the whole file as UTF-8 without a byte-order mark while holding ConfigWriteLock.
    /// </summary>
    private static void WriteConfig(string name,object value){lock(ConfigWriteLock){File.WriteAllText(Path.Combine(Root,name),Json.Serialize(value),new UTF8Encoding(false));}}
    /// <summary>
    /// Refuses to append through a reparse point. The crash-record flag is computed only for
    /// process-exit events and is null for all others.
    /// </summary>
    private static void RecordLifetime(ClientLifetimeEvent value){var fileName=Path.Combine(Root,"client-lifetime-events.jsonl");if(File.Exists(fileName)&&(File.GetAttributes(fileName)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException();var crashRecordExists=IsProcessExit(value.Operation)?(bool?)HasProcessPanicRecord(value.Pid):null;File.AppendAllText(fileName,Json.Serialize(LifetimeLogFields(value,crashRecordExists))+Environment.NewLine,new UTF8Encoding(false));}
    /// <summary>Builds one fixed, bounded lifetime line. Account and device IDs are deliberately excluded.</summary>
    internal static Dictionary<string,object> LifetimeLogFields(ClientLifetimeEvent value,bool? crashRecordExists){var result=value.Result;return new Dictionary<string,object>{{"schema","tallatix.client-lifetime.v1"},{"utc",DateTime.UtcNow.ToString("o")},{"operation",value.Operation},{"pid",value.Pid},{"crash_record_exists",crashRecordExists},{"terminated",result==null?(bool?)null:result.Terminated},{"forced",result==null?(bool?)null:result.Forced},{"normal",result==null?(bool?)null:result.Normal},{"exit_code",result==null?(int?)null:result.ExitCode},{"reason",result==null?null:result.Reason}};}
    /// <summary>
    /// These four operations describe a child process ending, the only cases where a panic record
    /// may explain the exit.
    /// </summary>
    private static bool IsProcessExit(string operation){return operation=="shell_exited"||operation=="device_exited"||operation=="device_refused"||operation=="device_failed_before_connection";}
    private static bool HasProcessPanicRecord(int pid){
        var deviceId=activeDeviceId;
        // The device id must be a bare file name, so it cannot point outside
        // LocalAppData\Tallatix2. pid must be positive because HasPanicRecord compares it.
        if(pid<=0||string.IsNullOrWhiteSpace(deviceId)||deviceId!=Path.GetFileName(deviceId))return false;
        var diagnosticDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Tallatix2",deviceId);
        return HasPanicRecord(diagnosticDirectory,pid);
    }

    internal static bool HasPanicRecord(string directory,int pid){
        try{
            // The Rust boundary reserves this single bounded crash-record name.
            if(string.IsNullOrWhiteSpace(directory)||pid<=0||!Directory.Exists(directory)||(File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)return false;
            // Only this fixed file name is checked. Neither the directory nor the file may be a
            // reparse point.
            var path=Path.Combine(directory,"last-panic.json");
            if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return false;
            // Files over 1024 bytes are rejected before opening. FileShare.ReadWrite lets the
            // agent keep the file open while it is read.
            var info=new FileInfo(path);if(info.Length>1024)return false;
            using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){
                // Check the bounded length again after reading. Never trust the
                // pre-read metadata length alone.
                using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),true,1024)){
                    // The strict decoder throws on invalid UTF-8, which the catch turns into
                    // false.
                    var text=reader.ReadToEnd();if(text.Length>1024)return false;
                    // Exactly five keys are allowed: schema, code, category, location and pid,
                    // with fixed values for the first three and pid equal to the exited process.
                    var value=Json.Deserialize<Dictionary<string,object>>(text);
                    // No bearer, endpoint, command-line, or payload field may pass.
                    if(value==null||value.Count!=5||!value.ContainsKey("schema")||Convert.ToString(value["schema"])!="tallatix.panic.v1"||!value.ContainsKey("code")||Convert.ToString(value["code"])!="rust_panic"||!value.ContainsKey("category")||Convert.ToString(value["category"])!="panic_abort"||!value.ContainsKey("location")||!value.ContainsKey("pid")||Convert.ToInt32(value["pid"])!=pid)return false;
                    var location=Convert.ToString(value["location"]);var split=location==null?-1:location.LastIndexOf(':');
                    int line;
                    if(split<=0||split>96||!int.TryParse(location.Substring(split+1),out line)||line<0)return false;var file=location.Substring(0,split);
                    // Only letters, digits, dot, underscore and hyphen are allowed in the file
                    // part, so a path such as "src/main.rs" is rejected.
                    foreach(var character in file)if(!((character>='A'&&character<='Z')||(character>='a'&&character<='z')||(character>='0'&&character<='9')||character=='.'||character=='_'||character=='-'))return false;
                    return true;
                }
            }
        }catch{return false;}
    }
    /// <summary>
    /// CompareExchange with equal values serves as an atomic read of the flag.
    /// </summary>
    internal static bool DeviceUpdateRequired{get{return Interlocked.CompareExchange(ref updateRequired,0,0)!=0;}}
    private static string ReadDeviceFailureReason(int pid){try{
        // The device id must be a bare file name so the path stays under LocalAppData\Tallatix2.
        var deviceId=activeDeviceId;if(string.IsNullOrWhiteSpace(deviceId)||deviceId!=Path.GetFileName(deviceId))return null;
        var path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Tallatix2",deviceId,"client-device-errors.jsonl");
        if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)return null;
        using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)){
            // Returns null if the log shrank below the offset captured at start, or if more than
            // 65536 bytes were added since.
            if(stream.Length<activeDeviceErrorsOffset||stream.Length-activeDeviceErrorsOffset>65536)return null;
            stream.Position=activeDeviceErrorsOffset;
            using(var reader=new StreamReader(stream,new UTF8Encoding(false,true),true,4096,true)){
                string line=null,next;
                // Only the last line written since the agent started is used. Any line longer than
                // 4096 chars makes the whole read return null.
                while((next=reader.ReadLine())!=null){if(next.Length>4096)return null;line=next;}
                if(line==null)return null;
                var value=Json.Deserialize<Dictionary<string,object>>(line);object code;if(!value.TryGetValue("code",out code))return null;
                // These two codes are returned as they are, whatever other fields the line has.
                if(Convert.ToString(code)=="account_signed_in_elsewhere")return "account_signed_in_elsewhere";
                if(Convert.ToString(code)=="stop_hotkey")return "stop_hotkey";
                object closeCode,reason;
                // For link_refused, a reason is returned only with close_code 1008 and a reason
                // from the five-entry list below. Any other combination yields null.
                if(Convert.ToString(code)!="link_refused"||!value.TryGetValue("close_code",out closeCode)||Convert.ToInt32(closeCode)!=1008||!value.TryGetValue("reason",out reason))return null;
                var text=Convert.ToString(reason);
                if(text!="same_device_active"&&text!="account_device_active"&&text!="account_signed_in_elsewhere"&&text!="region_device_capacity"&&text!="service_shutting_down")return null;
                return text;
            }
        }
    }catch{return null;}}
    internal static void RecordDeviceError(int pid,string line,Action<ClientLifetimeEvent> recordLifetime=null){try{
        // The connect and resume banners mark the process connected and record a lifetime event
        // instead of an error. pid must be positive so lines that arrive before the launch
        // finishes are dropped.
        if(pid>0&&(string.Equals(line,"device-agent connected; local commands: pause, resume, stop",StringComparison.Ordinal)||string.Equals(line,"device-agent link resumed",StringComparison.Ordinal))){var resumed=string.Equals(line,"device-agent link resumed",StringComparison.Ordinal);DeviceLifetime.MarkConnected(pid);(recordLifetime??RecordLifetime)(new ClientLifetimeEvent(resumed?"device_resumed":"device_connected",pid,null));return;}
        // Stop lines longer than the prefix plus 80 characters are ignored, so an accepted code is
        // at most 80 chars.
        if(pid<=0||line==null||line.Length>"device-agent stopped: ".Length+80||!line.StartsWith("device-agent stopped: ",StringComparison.Ordinal))return;
        var code=line.Substring("device-agent stopped: ".Length);
        if(!DeviceErrorCodes.Contains(code))return;
        DeviceLifetime.RecordAgentError(pid,code);
        // client_update_required sets the update flag and starts a background update immediately,
        // before the line is logged.
        if(code=="client_update_required"){Interlocked.Exchange(ref updateRequired,1);TriggerBackgroundRemoteUpdate();}
        lock(DeviceErrorLogLock){
            // Skips logging when Root is missing or is a reparse point, and skips through a
            // reparse-point log file as well.
            if(!Directory.Exists(Root)||(File.GetAttributes(Root)&FileAttributes.ReparsePoint)!=0)return;
            var fileName=Path.Combine(Root,"client-device-errors.jsonl");
            if(File.Exists(fileName)&&(File.GetAttributes(fileName)&FileAttributes.ReparsePoint)!=0)return;
            // Only link_refused looks up a reason, taken from the agent's own log through
            // ReadDeviceFailureReason.
            var reason=code=="link_refused"?ReadDeviceFailureReason(pid):null;
            var record=new JavaScriptSerializer().Serialize(new{utc=DateTime.UtcNow.ToString("o"),pid=pid,code=code,reason=reason});
            File.AppendAllText(fileName,record+Environment.NewLine,new UTF8Encoding(false));}
    }catch{}}
    /// <summary>
    /// Used without a coordinator: the enrollment is decrypted again from disk and its plaintext
    /// bytes are zeroed before the start.
    /// </summary>
    private static Process StartSavedDevice(string enrollment,bool development,string endpoint,string tenant,string device,string startKind){if((File.GetAttributes(enrollment)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException();var plain=ProtectedData.Unprotect(File.ReadAllBytes(enrollment),Entropy,DataProtectionScope.CurrentUser);Dictionary<string,object> saved;try{saved=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(plain));}finally{Array.Clear(plain,0,plain.Length);}return StartSavedDeviceCore(saved,development,endpoint,tenant,device,startKind);}
    /// <summary>
    /// Both variants refuse a reparse-point enrollment file. The core checks that the state still
    /// matches the endpoint, tenant, device and development flag already written to device.json, so
    /// a change between writing the config and starting is refused. The finally clears both tokens
    /// from the dictionary it was given.
    /// </summary>
    private static Process StartSavedDeviceFromSnapshot(string enrollment,Dictionary<string,object> saved,bool development,string endpoint,string tenant,string device,string startKind){if((File.GetAttributes(enrollment)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException();return StartSavedDeviceCore(saved,development,endpoint,tenant,device,startKind);}    private static Process StartSavedDeviceCore(Dictionary<string,object> saved,bool development,string endpoint,string tenant,string device,string startKind){try{if(Convert.ToBoolean(saved["development"])!=development||ValidateEndpoint((string)saved["endpoint"],development).ToString()!=endpoint||(string)saved["tenant_id"]!=tenant||(string)saved["device_id"]!=device)throw new InvalidDataException();activeDeviceId=device;
        var errors=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Tallatix2",device,"client-device-errors.jsonl");
        // If the log cannot be measured the offset falls back to 0, so the whole file is read
        // later.
        try{activeDeviceErrorsOffset=File.Exists(errors)?new FileInfo(errors).Length:0;}catch{activeDeviceErrorsOffset=0;}
        // The device token travels only in AIOS_DEVICE_TOKEN, never on the command line.
        return Start("aios-device-agent.exe","device.json","AIOS_DEVICE_TOKEN",(string)saved["device_token"],development,false,startKind);}finally{saved["user_token"]=null;saved["device_token"]=null;}}
    /// <summary>
    /// Without a pipe the app token is read from the encrypted file. With a pipe the shell gets no
    /// token, only the pipe name and nonce. Begin, Register and Complete bracket the launch, and
    /// Complete runs even if the start throws.
    /// </summary>
    private static Process StartSavedShell(string enrollment,bool development,bool showChat){string appToken=null;if(sessionPipe==null){var plain=ProtectedData.Unprotect(File.ReadAllBytes(enrollment),Entropy,DataProtectionScope.CurrentUser);Dictionary<string,object> saved;try{saved=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(plain));}finally{Array.Clear(plain,0,plain.Length);}try{appToken=(string)saved["user_token"];}finally{saved["user_token"]=null;saved["device_token"]=null;}}if(sessionPipe!=null)sessionPipe.BeginShellRegistration();try{var shell=Start("aios-desktop-shell.exe","shell.json","AIOS_APP_TOKEN",appToken,development,showChat);if(sessionPipe!=null)sessionPipe.RegisterShell(shell);return shell;}finally{if(sessionPipe!=null)sessionPipe.CompleteShellRegistration();}}
    /// <summary>
    /// The device agent needs a start kind of "user" or "automatic". The child environment is
    /// cleared and only the listed system and proxy variables are copied, plus the token. For
    /// example an automatic development device start gets: --config "&lt;Root&gt;\device.json"
    /// --allow-loopback-development --start automatic.
    /// </summary>
    private static Process Start(string file,string config,string variable,string token,bool development,bool showChat=false,string deviceStartKind=null){var program=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,file);if(variable=="AIOS_DEVICE_TOKEN"&&deviceStartKind!="user"&&deviceStartKind!="automatic")throw new InvalidDataException();var info=new ProcessStartInfo(program,"--config \""+Path.Combine(Root,config)+"\""+(development?" --allow-loopback-development":"")+(showChat?" --show-chat":"")+(variable=="AIOS_DEVICE_TOKEN"?" --start "+deviceStartKind:""));info.UseShellExecute=false;info.CreateNoWindow=true;info.RedirectStandardInput=true;info.EnvironmentVariables.Clear();foreach(var name in new[]{"SYSTEMROOT","WINDIR","TEMP","TMP","USERPROFILE","APPDATA","LOCALAPPDATA","PROGRAMDATA","PATH","HTTP_PROXY","HTTPS_PROXY","ALL_PROXY","NO_PROXY","http_proxy","https_proxy","all_proxy","no_proxy"}){var value=Environment.GetEnvironmentVariable(name);if(value!=null)info.EnvironmentVariables[name]=value;}if(token!=null)info.EnvironmentVariables[variable]=token;if(variable=="AIOS_APP_TOKEN"&&sessionPipe!=null){info.EnvironmentVariables["AIOS_SESSION_PIPE"]=sessionPipe.Name;info.EnvironmentVariables["AIOS_SESSION_NONCE"]=sessionPipe.Nonce;info.EnvironmentVariables["AIOS_UPDATE_NOTICE_EVENT"]=RemoteUpdate.NoticeChangedEventName;info.EnvironmentVariables["AIOS_DEVICE_STATUS_EVENT"]=RemoteUpdate.DeviceStatusEventName;}
        // Only the device agent's stderr is captured. The shell is started and returned directly.
        if(file!="aios-device-agent.exe")return Process.Start(info);
        // Keep the device worker's stderr headless and separate from stdout.
        info.RedirectStandardError=true;var process=new Process{StartInfo=info};var childPid=0;process.ErrorDataReceived+=(sender,value)=>RecordDeviceError(childPid,value.Data);
        // A failed start disposes the Process object before rethrowing.
        try{process.Start();childPid=process.Id;}catch{process.Dispose();throw;}
        // If asynchronous stderr reading cannot begin, the process is still returned, only without
        // error capture.
        try{process.BeginErrorReadLine();}catch{}return process;
    }
    /// <summary>
    /// Nothing is deleted unless the user confirms. The directory ACL is reapplied before deleting,
    /// and only the enrollment and the two config files go; lifetime and error logs stay.
    /// </summary>
    private static void Forget(){if(ClientDialog.Show("请先在账号页面撤销此设备并退出账号。要删除当前 Windows 用户保存的启程登记信息吗？此操作不会删除云端记录或其他应用数据。","删除本地登记信息",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;ProtectDirectory();foreach(var name in new[]{"enrollment.dpapi","device.json","shell.json"}){var candidate=Path.Combine(Root,name);if(File.Exists(candidate))File.Delete(candidate);}}
}
