/*
 * Shows one fixed web portal inside a WinForms window through WebView2, or, in self-test mode,
 * writes a small JSON report and exits. When the window is first shown it creates a browser
 * environment under local app data and grants notifications and geolocation to the portal's
 * origin. It then hooks popup, permission, load, title and full-screen handlers and navigates.
 * Popups reuse the stored environment, so they share the main view's user data folder and cookies.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class UniversityApp {
    internal const string Site = "https://portal.university.example/";
    [STAThread]
    static int Main(string[] args){
        // Self-test runs only with exactly two arguments: it writes the runtime version string and
        // the site into the file named by the second argument and returns 0 without any UI.
        if(args.Length==2 && args[0]=="--self-test"){
            string version=CoreWebView2Environment.GetAvailableBrowserVersionString(null,null);
            File.WriteAllText(args[1],"{\"runtime\":\""+version+"\",\"site\":\""+Site+"\",\"version\":\"1.16.0\"}");
            return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new UniversityWindow());
        return 0;
    }
}

internal sealed class UniversityWindow:Form{
    readonly WebView2 web=new WebView2();
    /// <summary>
    /// Null until initialisation in Shown completes; OpenPopup passes it to each popup's view.
    /// </summary>
    CoreWebView2Environment browserEnvironment=null;
    /// <summary>
    /// Captured on entering page full screen and reapplied on leaving it.
    /// </summary>
    FormWindowState restoreState=FormWindowState.Maximized;
    internal UniversityWindow(){
        Text="SSA";Size=new Size(1360,940);MinimumSize=new Size(420,640);StartPosition=FormStartPosition.CenterScreen;
        WindowState=FormWindowState.Maximized;
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        web.Dock=DockStyle.Fill;Controls.Add(web);
        // Setup waits for Shown and runs asynchronously; any exception ends in the catch below,
        // which shows a message and leaves the view empty.
        Shown+=async delegate{
            try{
                // A fixed folder under LocalApplicationData keeps cookies and logins between runs.
                string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GongikUniversity","WebView2");
                browserEnvironment=await CoreWebView2Environment.CreateAsync(null,root,null);
                await web.EnsureCoreWebView2Async(browserEnvironment);
                // Best effort: if setting the level throws, the view keeps its default.
                try{ web.CoreWebView2.Profile.PreferredTrackingPreventionLevel=CoreWebView2TrackingPreventionLevel.Basic; }catch{}
                try{
                    string origin=new Uri(UniversityApp.Site).GetLeftPart(UriPartial.Authority);
                    await web.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Notifications,origin,CoreWebView2PermissionState.Allow);
                    await web.CoreWebView2.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Geolocation,origin,CoreWebView2PermissionState.Allow);
                }catch{}
                // Handlers are attached before Navigate so the first load raises them.
                web.CoreWebView2.PermissionRequested+=AllowTrustedPermission;
                web.CoreWebView2.NewWindowRequested+=OpenPopup;
                web.CoreWebView2.NavigationCompleted+=Loaded;
                web.CoreWebView2.DocumentTitleChanged+=delegate{Text=web.CoreWebView2.DocumentTitle;};
                web.CoreWebView2.ContainsFullScreenElementChanged+=FullScreenChanged;
                web.CoreWebView2.Navigate(UniversityApp.Site);
            }catch(Exception ex){
                MessageBox.Show(this,"Microsoft Edge WebView2 Runtime이 필요합니다.\n"+ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
        };
    }
    async void OpenPopup(object sender,CoreWebView2NewWindowRequestedEventArgs e){
        // Any URI other than about:blank must parse as absolute https; otherwise the request is
        // marked handled with no new window, so nothing opens.
        if(e.Uri!="about:blank"){
            Uri u;
            if(!Uri.TryCreate(e.Uri,UriKind.Absolute,out u) || u.Scheme!=Uri.UriSchemeHttps){
                e.Handled=true;
                return;
            }
        }
        // Taken after the filter, so the request stays pending across the awaits until finally
        // completes it.
        CoreWebView2Deferral deferral=e.GetDeferral();
        Form popup=null;
        WebView2 child=null;
        Label address=null;
        try{
            popup=new Form();
            popup.Text="로그인 · SSA";popup.Size=new Size(600,800);popup.MinimumSize=new Size(420,600);
            popup.StartPosition=FormStartPosition.CenterParent;
            address=new Label();address.Dock=DockStyle.Top;address.Height=34;address.Text="안전한 로그인 창을 여는 중…";address.Padding=new Padding(8);address.BackColor=Color.WhiteSmoke;
            child=new WebView2();child.Dock=DockStyle.Fill;
            // Adding the Fill view before the Top label lets the label take its strip and the view
            // fill the rest.
            popup.Controls.Add(child);popup.Controls.Add(address);popup.Show(this);
            await child.EnsureCoreWebView2Async(browserEnvironment);
            // Popups can open further popups through the same filter.
            child.CoreWebView2.NewWindowRequested+=OpenPopup;
            child.CoreWebView2.WindowCloseRequested+=delegate{if(!popup.IsDisposed)popup.Close();};
            child.CoreWebView2.NavigationStarting+=delegate(object source,CoreWebView2NavigationStartingEventArgs args){
                Uri u;
                // Shows only scheme and host of each navigation; an unparsable URI leaves the old
                // text.
                if(Uri.TryCreate(args.Uri,UriKind.Absolute,out u)) address.Text=u.GetLeftPart(UriPartial.Authority);
            };
            // The runtime then loads the requested page into this child view.
            e.NewWindow=child.CoreWebView2;
            e.Handled=true;
        }catch(Exception ex){
            // Marked handled on failure too, so no default browser window opens.
            e.Handled=true;
            if(popup!=null)popup.Dispose();
            MessageBox.Show(this,"로그인 창을 열지 못했습니다. 일반 브라우저에서 SSA에 로그인해 주세요.\n"+ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
        }finally{deferral.Complete();}
    }
    void Loaded(object s,CoreWebView2NavigationCompletedEventArgs e){
        // Cancelled navigations, such as one replaced by another, show no message.
        if(!e.IsSuccess && e.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled){
            MessageBox.Show(this,"인터넷 연결을 확인한 뒤 앱을 다시 열어 주세요.",Text,MessageBoxButtons.OK,MessageBoxIcon.Information);
        }
    }
    static void AllowTrustedPermission(object sender,CoreWebView2PermissionRequestedEventArgs e){
        Uri u;
        if(Uri.TryCreate(e.Uri,UriKind.Absolute,out u) && string.Equals(u.GetLeftPart(UriPartial.Authority),new Uri(UniversityApp.Site).GetLeftPart(UriPartial.Authority),StringComparison.OrdinalIgnoreCase) && (e.PermissionKind==CoreWebView2PermissionKind.Notifications || e.PermissionKind==CoreWebView2PermissionKind.Geolocation)){
            e.State=CoreWebView2PermissionState.Allow;
            // If saving fails, Allow still applies to this request.
            try{ e.SavesInProfile=true; }catch{}
        }
    }
    void FullScreenChanged(object sender,object e){
        bool full=web.CoreWebView2.ContainsFullScreenElement;
        if(full){
            restoreState=WindowState;
            // An already maximized window would stay at working-area size, so it is made normal first.
            WindowState=FormWindowState.Normal;
            FormBorderStyle=FormBorderStyle.None;
            WindowState=FormWindowState.Maximized;
        }else{
            // The border is restored before the saved state so the window returns with a sizable
            // frame.
            FormBorderStyle=FormBorderStyle.Sizable;
            WindowState=restoreState;
        }
    }
}
