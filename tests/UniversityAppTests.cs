/*
 * Drives UniversityWindow through the WebView2 stub, with each test playing the web page by
 * calling the stub's page methods (PageLoaded, PageFailed, OpenWindow, RequestPermission,
 * SetFullScreen, CloseWindow) and then checking the window, its popups and its saved permissions.
 * Run shows the window and hands the test its core view. While that runs, a timer collects the
 * text of any message box and closes it, and Run returns those texts. Run disposes the window and
 * timer afterwards.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// One class, as WinForms wants one thread at a time; each test has its own LocalApplicationData (XDG_DATA_HOME under Mono).
public class UniversityAppTests {
    /// <summary>
    /// xUnit builds a new instance for every test, so the Guid gives each test an empty folder of
    /// its own.
    /// </summary>
    readonly string data=Path.Combine(Path.GetTempPath(),"UniversityAppTests",Guid.NewGuid().ToString());
    public UniversityAppTests(){Directory.CreateDirectory(data);Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);}
    // Shows the window and acts as its page; returns the notices shown meanwhile, which a timer notes and closes.
    static List<string> Run(Action<UniversityWindow,CoreWebView2> page){
        var notices=new List<string>();
        using(var timer=new Timer{Interval=50})using(var window=new UniversityWindow()){
            // Finds message boxes by type name and reads their text from a private field, which
            // only Mono's WinForms has. The tick also runs inside the modal loop of a box being
            // shown, so closing the box lets the code that showed it carry on.
            timer.Tick+=delegate{foreach(var box in Forms().Where(f=>f.GetType().Name=="MessageBoxForm")){notices.Add((string)box.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(box));box.Close();}};
            // DoEvents pumps the messages that Show queued, so the window's start-up work has run
            // before the test acts as the page.
            timer.Start();window.Show();Application.DoEvents();
            // The core view is null when the window could not create it, as the runtime test
            // expects.
            page(window,View(window).CoreWebView2);
        }
        return notices;
    }
    static Form[] Forms(){return Application.OpenForms.OfType<Form>().ToArray();}
    /// <summary>
    /// Single throws unless the form holds exactly one WebView2.
    /// </summary>
    static WebView2 View(Form form){return form.Controls.OfType<WebView2>().Single();}
    [Fact] public void SelfTestWritesTheReport(){
        string path=Path.Combine(data,"report.json");
        // Runs the app's entry point in this domain with these arguments and expects exit code 0.
        Assert.Equal(0,AppDomain.CurrentDomain.ExecuteAssembly(typeof(UniversityApp).Assembly.Location,new[]{"--self-test",path}));
        // The text is compared exactly, so key order and spacing matter. The runtime value is the
        // stub's fixed version string.
        Assert.Equal("{\"runtime\":\"WebView2 stand-in\",\"site\":\"https://portal.university.example/\",\"version\":\"1.16.0\"}",File.ReadAllText(path));
    }
    [Fact] public void StartOpensThePortalAndFollowsItsTitle(){
        Assert.Empty(Run((window,page)=>{
            Assert.Equal(UniversityApp.Site,page.Source);
            Assert.True(Directory.Exists(Path.Combine(data,"GongikUniversity","WebView2")));
            Assert.Equal(CoreWebView2TrackingPreventionLevel.Basic,page.Profile.PreferredTrackingPreventionLevel);
            page.PageLoaded("학사 포털");Assert.Equal("학사 포털",window.Text);
        }));
    }
    [Fact] public void EnvironmentFailureShowsTheRuntimeNotice(){
        // A file named like the app's data folder makes creating the WebView2 folder below it
        // fail, so environment creation fails and exactly one notice appears.
        File.WriteAllText(Path.Combine(data,"GongikUniversity"),"");
        Assert.Contains("WebView2 Runtime이 필요합니다",Run((window,page)=>Assert.Null(page)).Single());
    }
    [Fact] public void FailedNavigationShowsTheConnectionNoticeButACanceledOneDoesNot(){
        // The canceled failure comes first, so exactly one notice proves that only the connection
        // failure shows one.
        var notices=Run((window,page)=>{page.PageFailed(CoreWebView2WebErrorStatus.OperationCanceled);page.PageFailed(CoreWebView2WebErrorStatus.CannotConnect);});
        Assert.Equal("인터넷 연결을 확인한 뒤 앱을 다시 열어 주세요.",notices.Single());
    }
    [Fact] public void SignInPopupsOpenForHttpsAndBlankOnly(){
        Run((window,page)=>{
            // Returns how many forms the request added, and requires every request to be handled,
            // including refused ones.
            Func<CoreWebView2,string,int> open=(opener,uri)=>{int n=Forms().Length;Assert.True(opener.OpenWindow(uri).Handled);return Forms().Length-n;};
            // Neither plain http nor a relative address opens a form, so the sum is 0.
            Assert.Equal(0,open(page,"http://portal.university.example/login")+open(page,"login"));
            Assert.Equal(1,open(page,"https://sso.university.example/login?next=portal"));
            var popup=Forms().Last();
            var child=View(popup).CoreWebView2;
            Assert.Equal("로그인 · SSA",popup.Text);
            // The label shows only scheme and host, without path or query.
            Assert.Equal("https://sso.university.example",popup.Controls.OfType<Label>().Single().Text);
            Assert.Same(page.Profile,child.Profile);
            // A blank page requested from inside the popup opens another form.
            Assert.Equal(1,open(child,"about:blank"));
            child.CloseWindow();Assert.True(popup.IsDisposed);
        });
    }
    [Fact] public void OnlyThePortalGetsNotificationsAndLocation(){
        Run((window,page)=>{
            // Preset at start; with the preset cleared, the request handler allows the request and saves it again.
            foreach(var kind in new[]{CoreWebView2PermissionKind.Notifications,CoreWebView2PermissionKind.Geolocation}){
                Assert.Equal(CoreWebView2PermissionState.Allow,page.Profile.StateOf(kind,UniversityApp.Site));
                page.Profile.SetPermissionStateAsync(kind,UniversityApp.Site,CoreWebView2PermissionState.Default);
                // The stub keys permissions by scheme and host, so the portal's "map" page and the
                // site share one entry, and the saved Allow shows up under the site.
                Assert.Equal(CoreWebView2PermissionState.Allow,page.RequestPermission(UniversityApp.Site+"map",kind));
                Assert.Equal(CoreWebView2PermissionState.Allow,page.Profile.StateOf(kind,UniversityApp.Site));
            }
            // Camera for the portal and notifications for another origin are not set by the
            // handler. With nothing saved for them, they come back Default.
            Assert.Equal(CoreWebView2PermissionState.Default,page.RequestPermission(UniversityApp.Site,CoreWebView2PermissionKind.Camera));
            Assert.Equal(CoreWebView2PermissionState.Default,page.RequestPermission("https://ads.example/",CoreWebView2PermissionKind.Notifications));
        });
    }
    // Mono with no window manager reads back Normal after a maximize request, so the state restored is Normal here.
    [Fact] public void FullScreenDropsTheBorderAndLeavingRestoresIt(){
        Run((window,page)=>{
            // Starts from Normal, so the state after leaving full screen has a known value to
            // compare with.
            window.WindowState=FormWindowState.Normal;
            page.SetFullScreen(true);Assert.Equal(FormBorderStyle.None,window.FormBorderStyle);
            page.SetFullScreen(false);Assert.Equal(FormBorderStyle.Sizable,window.FormBorderStyle);Assert.Equal(FormWindowState.Normal,window.WindowState);
        });
    }
}
