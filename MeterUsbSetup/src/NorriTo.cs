/*
 * Selects one of three modes from the arguments: a self-check that runs Bridge.Poll against a
 * scripted IAdb and writes PASS or FAIL to a file, a single emulator check, or the single-instance
 * tray window. The wizard form runs adb devices -l on a worker task, lists what it finds, and lets
 * the user pick a device and an edition. It then runs one Bridge.Poll with those choices. If that
 * poll reports ready, it saves the settings and starts the tray utility. A busy flag stops the
 * wizard's async handlers from overlapping, and a timer watches a shared event so another process
 * can bring the wizard to the front.
 */
using System;
namespace NorriTo {
internal static class Program {
 /// <summary>
 /// Exit code 0 means pass, ready or a normal run, and 1 means failure. The two file-writing modes
 /// also put the result text in the file named by their last argument.
 /// </summary>
 [STAThread] static int Main(string[] args) {
  // Any exception from Tests.Run, including a failed Check, is written out in full and returns 1.
  if(args.Length==2&&args[0]=="--self-test") try{Tests.Run();System.IO.File.WriteAllText(args[1],"PASS: discovery, authorisation, reconnect, missing mapping, conflicts, app selection, pause, launch failure and USB-only filtering");return 0;}catch(Exception ex){System.IO.File.WriteAllText(args[1],"FAIL: "+ex);return 1;}
  // int.Parse throws on a non-numeric port before any file is written. This mode passes true as
  // Poll's last argument, where the wizard and the self-check pass false.
  if(args.Length==5&&args[0]=="--check-emulator"){Settings s=new Settings{Adb=args[1],Serial=args[2],Port=int.Parse(args[3])};ConnectionState state=new Bridge().Poll(s,new AdbProcess(s.Adb,6000),true);System.IO.File.WriteAllText(args[4],state.Message);return state.Ready?0:1;}
  // The mutex lives in the Local namespace, so there is one instance per session. A later start
  // exits with 0 and only shows the message box when --tray is absent, so the wizard's --tray
  // launch stays silent.
  bool first;using(var gate=new System.Threading.Mutex(true,@"Local\NorriToConnection",out first)){if(!first){if(!Array.Exists(args,x=>x=="--tray"))System.Windows.Forms.MessageBox.Show("ObtaZa USB Connection is already running in the system tray. Open its tray icon to change settings.","ObtaZa USB Connection");return 0;}System.Windows.Forms.Application.EnableVisualStyles();System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);System.Windows.Forms.Application.Run(new MainWindow(Array.Exists(args,x=>x=="--tray")));return 0;}}}
static class Tests{static void Check(bool value,string message){if(!value)throw new Exception(message);}
 /// <summary>
 /// Routing by argument: a first argument of "devices" returns Devices, with exit code 1 when
 /// FailDevices is set. A first argument of "forward" returns Mappings as a listing. A "forward"
 /// elsewhere counts as creating a mapping, so "-s TAB1 forward tcp:18765 tcp:18765" sets Mappings
 /// to "TAB1 tcp:18765 tcp:18765". Anything else counts as an app launch, and FailLaunch still
 /// returns code 0.
 /// </summary>
 sealed class Fake:IAdb{public bool FailDevices;public bool FailLaunch;public string Devices="";public string Mappings="";public int Created,Opened;public Result Run(params string[] args){if(args[0]=="devices")return new Result(FailDevices?1:0,Devices);if(args[0]=="forward")return new Result(0,Mappings);if(Array.Exists(args,x=>x=="forward")){Created++;Mappings=args[1]+" "+args[4]+" "+args[5];return new Result(0,"");}Opened++;return new Result(0,FailLaunch?"Error type 3\nError: Activity class does not exist":"Starting: Intent");}}
 /// <summary>
 /// One Bridge is reused for every step, so later checks depend on state it keeps between polls,
 /// such as what it already opened.
 /// </summary>
 public static void Run(){Settings s=new Settings();Fake fake=new Fake();Bridge b=new Bridge();
  // An unauthorized device must produce the Allow USB message without creating a forward.
  Check(!b.Poll(s,fake,false).Ready&&fake.Created==0,"No device");fake.Devices="TAB1 unauthorized usb:1 model:Galaxy_Tab_S8";Check(b.Poll(s,fake,false).Message.Contains("Allow USB")&&fake.Created==0,"Authorisation");
  // A second poll that finds its own mapping must neither forward again nor relaunch.
  fake.Devices="TAB1 device usb:1 model:Galaxy_Tab_S8";Check(b.Poll(s,fake,false).Ready&&fake.Created==1&&fake.Opened==1,"Initial connect");Check(b.Poll(s,fake,false).Ready&&fake.Created==1&&fake.Opened==1,"No repeated opening");
  // Clearing both lists simulates an unplug; the replug must forward and open again.
  fake.Devices="";fake.Mappings="";Check(!b.Poll(s,fake,false).Ready,"Unplug");fake.Devices="TAB1 device usb:1";Check(b.Poll(s,fake,false).Ready&&fake.Created==2&&fake.Opened==2,"Replug");
  // A port held by another serial, or TAB1 mapped to a different remote port, must leave Poll not
  // ready and create nothing.
  fake.Mappings="";Check(b.Poll(s,fake,false).Ready&&fake.Created==3,"ADB lost mapping");fake.Mappings="OTHER tcp:18765 tcp:18765";int created=fake.Created;Check(!b.Poll(s,fake,false).Ready&&fake.Created==created,"Do not steal another device port");fake.Mappings="TAB1 tcp:18765 tcp:12345";Check(!b.Poll(s,fake,false).Ready&&fake.Created==created,"Do not overwrite unrelated forward");fake.Mappings="TAB1 tcp:18765 tcp:18765";
  // Changing the edition causes one new launch; polling again must not open it twice.
  s.Edition="free";Check(b.Poll(s,fake,false).Ready,"Edition selection");var opened=fake.Opened;b.Poll(s,fake,false);Check(fake.Opened==opened,"Open once per edition");
  // With Automatic false, Poll is not ready and launches nothing. An adb failure, or launch error
  // text with code 0, also reports not ready until it is cleared.
  s.Automatic=false;Check(!b.Poll(s,fake,false).Ready&&fake.Opened==opened,"Paused");s.Automatic=true;fake.FailDevices=true;Check(!b.Poll(s,fake,false).Ready,"ADB failure");fake.FailDevices=false;fake.FailLaunch=true;Check(!b.Poll(s,fake,false).Ready,"Missing APK reported even when am returns zero");fake.FailLaunch=false;Check(b.Poll(s,fake,false).Ready,"Recovery");
  // With two devices and no Serial, Poll must refuse. Naming TAB2 on port 18766 must succeed, and
  // Parse with false keeps only the plain USB serial from the emulator, network and USB lines.
  fake.Devices="TAB1 device usb:1\nTAB2 device usb:2";Check(!b.Poll(s,fake,false).Ready,"Multiple devices need selection");s.Serial="TAB2";s.Port=18766;Check(b.Poll(s,fake,false).Ready,"Explicit tablet and alternate port");Check(Bridge.Parse("emulator-5554 device\n192.168.1.2:5555 device\nTAB1 device",false).Count==1,"USB-only filtering");}}
/// <summary>
/// detected is kept in the same order as devices.Items, so Connect indexes it with SelectedIndex.
/// While busy is true, Detect and Connect return immediately.
/// </summary>
sealed class UsbSetupWizard:System.Windows.Forms.Form{readonly Settings settings;readonly System.Windows.Forms.ComboBox devices,edition;readonly System.Windows.Forms.Label status;readonly System.Windows.Forms.Button check,connect;readonly System.Windows.Forms.Timer requests;readonly System.Threading.EventWaitHandle showRequest;Device[] detected=new Device[0];bool busy;
 /// <summary>
 /// A port outside 1024..65535 is ignored and the saved port stays. preview skips detection when
 /// the form is shown.
 /// </summary>
 public UsbSetupWizard(System.Threading.EventWaitHandle request,int port,bool preview=false){settings=Settings.Load();if(port>=1024&&port<=65535)settings.Port=port;showRequest=request;Text="Meter - USB setup";ClientSize=new System.Drawing.Size(740,590);FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedDialog;MaximizeBox=false;StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;AutoScaleMode=System.Windows.Forms.AutoScaleMode.Dpi;BackColor=System.Drawing.Color.FromArgb(16,20,25);ForeColor=System.Drawing.Color.White;Font=new System.Drawing.Font("Segoe UI",11);
 var title=new System.Windows.Forms.Label{Text="USB setup",Font=new System.Drawing.Font("Segoe UI",24,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(118,226,192)};title.SetBounds(24,18,680,50);
 var intro=new System.Windows.Forms.Label{Font=new System.Drawing.Font("Segoe UI",10),Text="1. Install Meter Free, Meter or Meter Pro on your Android phone or tablet from Google Play. Meter Free is free; paid Android editions are separate purchases.\r\n\r\n2. Connect a USB data cable. In Android Settings, find Build number (usually under About phone/tablet) and tap it seven times. Open Developer options, enable USB debugging, then unlock the device and authorise this PC. Menu names vary by device.\r\n\r\n3. Select your device and installed edition, then connect. Keep your normal DAW audio driver and speaker routing. Some devices need their manufacturer's Windows USB driver."};intro.SetBounds(26,82,684,222);
 // Items are owner-drawn as black text. An Index of -1, which is the closed box's own area, falls
 // back to SelectedIndex, and nothing is drawn when there is no selection.
 devices=new System.Windows.Forms.ComboBox{DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList};edition=new System.Windows.Forms.ComboBox{DropDownStyle=System.Windows.Forms.ComboBoxStyle.DropDownList};devices.ForeColor=edition.ForeColor=System.Drawing.Color.Black;devices.BackColor=edition.BackColor=System.Drawing.Color.White;foreach(var d in new[]{devices,edition}){d.DrawMode=System.Windows.Forms.DrawMode.OwnerDrawFixed;d.ItemHeight=24;d.DrawItem+=(s,e)=>{var c=(System.Windows.Forms.ComboBox)s;e.DrawBackground();int i=e.Index>=0?e.Index:c.SelectedIndex;if(i>=0&&i<c.Items.Count)System.Windows.Forms.TextRenderer.DrawText(e.Graphics,c.Items[i].ToString(),c.Font,e.Bounds,System.Drawing.Color.Black,System.Windows.Forms.TextFormatFlags.VerticalCenter);e.DrawFocusRectangle();};}
 var deviceLabel=new System.Windows.Forms.Label{Text="Device",Bounds=new System.Drawing.Rectangle(26,300,684,22)};var deviceHelp=new System.Windows.Forms.Label{Text="Installed Android edition",Bounds=new System.Drawing.Rectangle(26,362,330,22)};
 // Any saved edition other than "free" or "meter" selects Meter Pro.
 devices.AccessibleName="USB device";devices.SetBounds(26,325,684,32);edition.AccessibleName="Installed Android edition";edition.Items.AddRange(new object[]{"Meter Free","Meter","Meter Pro"});edition.SelectedIndex=settings.Edition=="free"?0:settings.Edition=="meter"?1:2;edition.SetBounds(26,386,330,32);
 check=new System.Windows.Forms.Button{Text="Check devices"};check.SetBounds(380,383,156,38);check.Click+=async(s,e)=>await Detect();
 connect=new System.Windows.Forms.Button{Text="Connect"};connect.SetBounds(550,383,160,38);connect.Click+=async(s,e)=>await Connect();
 status=new System.Windows.Forms.Label{Bounds=new System.Drawing.Rectangle(26,440,684,80),ForeColor=System.Drawing.Color.FromArgb(242,190,114),Text="Connect your device, then choose Check devices."};
 var close=new System.Windows.Forms.Button{Text="Close"};close.SetBounds(550,535,160,36);close.Click+=(s,e)=>Close();
 foreach(var b in new[]{check,connect,close}){b.FlatStyle=System.Windows.Forms.FlatStyle.Flat;b.BackColor=System.Drawing.Color.FromArgb(38,50,56);b.ForeColor=System.Drawing.Color.White;}
 // WaitOne(0) checks the event without blocking the UI thread, every 500 ms. The timer is disposed
 // when the form closes.
 Controls.AddRange(new System.Windows.Forms.Control[]{title,intro,deviceLabel,deviceHelp,devices,edition,check,connect,status,close});settings.Adb=MainWindow.FindAdb(settings.Adb);Shown+=async(s,e)=>{if(!preview)await Detect();};requests=new System.Windows.Forms.Timer{Interval=500};requests.Tick+=(s,e)=>{if(showRequest.WaitOne(0)){Show();WindowState=System.Windows.Forms.FormWindowState.Normal;Activate();}};requests.Start();FormClosed+=(s,e)=>requests.Dispose();}
 /// <summary>
 /// Disabling the combo boxes too keeps the selection Connect reads from changing mid-operation.
 /// </summary>
 void Busy(bool value){busy=value;check.Enabled=connect.Enabled=devices.Enabled=edition.Enabled=!value;}
 /// <summary>
 /// The saved serial is reselected if it is present; otherwise a lone device is auto-selected, else
 /// nothing is. A nonzero exit code is checked first, so an adb failure is reported rather than "no
 /// device".
 /// </summary>
 async System.Threading.Tasks.Task Detect(){if(busy)return;Busy(true);try{var result=await System.Threading.Tasks.Task.Run(()=>new AdbProcess(settings.Adb,6000).Run("devices","-l"));detected=Bridge.Parse(result.Text,false).ToArray();devices.Items.Clear();foreach(var d in detected)devices.Items.Add(d);int selected=Array.FindIndex(detected,d=>d.Serial==settings.Serial);devices.SelectedIndex=selected>=0?selected:(detected.Length==1?0:-1);status.Text=result.Code!=0?"USB tools could not start: "+result.Text:detected.Length==0?"No USB device detected. Check your data cable, USB debugging, authorisation and device manufacturer's Windows USB driver.":"Select your device and the Meter edition installed on it.";}catch(Exception ex){status.Text=ex.Message;}finally{Busy(false);}}
 /// <summary>
 /// Unauthorized devices are rejected before going busy. The chosen settings are written to the
 /// form's Settings but saved only when the poll is ready; the poll itself gets settings.Copy() and
 /// a new Bridge.
 /// </summary>
 async System.Threading.Tasks.Task Connect(){if(busy)return;if(devices.SelectedIndex<0){status.Text="Select a connected device first.";return;}var device=detected[devices.SelectedIndex];if(device.State!="device"){status.Text="Unlock the device and approve Allow USB debugging for this PC, then check devices again.";return;}Busy(true);try{settings.Serial=device.Serial;settings.Edition=edition.SelectedIndex==0?"free":edition.SelectedIndex==1?"meter":"pro";settings.Automatic=true;settings.OpenMeter=true;var state=await System.Threading.Tasks.Task.Run(()=>new Bridge().Poll(settings.Copy(),new AdbProcess(settings.Adb,6000),false));status.Text=state.Message;if(state.Ready){settings.Save();System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Meter USB Connection.exe"),"--tray"){UseShellExecute=false});status.Text="USB bridge ready. Play audio with USB enabled in Meter on your DAW's Main track. Save your Set to remember it. The connection utility restores the bridge when you reconnect.";}}catch(Exception ex){status.Text=ex.Message;}finally{Busy(false);}}
}
}
