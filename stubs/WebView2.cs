// Stand-in for the Microsoft Edge WebView2 runtime and its SDK, which run only on Windows: it renders no page, reaches no
// network and shows a view's address as plain text. Its page part (PageLoaded to CloseWindow) acts as the web page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
    /// <summary>
    /// Valid WebView2 enum values, but some are left out here, among them
    /// CoreWebView2PermissionState.Deny, which WebView2 has.
    /// </summary>
    public enum CoreWebView2PermissionKind{Camera=2,Geolocation=3,Notifications=4}
    public enum CoreWebView2PermissionState{Default,Allow}
    public enum CoreWebView2TrackingPreventionLevel{Basic=1,Balanced=2}
    public enum CoreWebView2WebErrorStatus{Unknown,CannotConnect=12,OperationCanceled=14}
    public sealed class CoreWebView2EnvironmentOptions{}
    public sealed class CoreWebView2Environment{
        internal readonly CoreWebView2Profile profile=new CoreWebView2Profile();
        /// <summary>
        /// In this stub this always returns a fixed text. WebView2 returns the installed runtime's
        /// version and throws WebView2RuntimeNotFoundException when it finds no runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder=null,CoreWebView2EnvironmentOptions environmentOptions=null){return "WebView2 stand-in";}
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null,CoreWebView2EnvironmentOptions options=null){
            if(userDataFolder!=null)Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }
    }
    public sealed class CoreWebView2Profile{
        readonly Dictionary<string,CoreWebView2PermissionState> states=new Dictionary<string,CoreWebView2PermissionState>();
        static string Key(CoreWebView2PermissionKind kind,string uri){return kind+" "+new Uri(uri).GetLeftPart(UriPartial.Authority);}
        public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel{get;set;}=CoreWebView2TrackingPreventionLevel.Balanced;
        public Task SetPermissionStateAsync(CoreWebView2PermissionKind PermissionKind,string origin,CoreWebView2PermissionState State){states[Key(PermissionKind,origin)]=State;return Task.CompletedTask;}
        internal CoreWebView2PermissionState StateOf(CoreWebView2PermissionKind kind,string uri){CoreWebView2PermissionState s;states.TryGetValue(Key(kind,uri),out s);return s;}
    }
    public sealed class CoreWebView2{
        readonly Control view;
        internal CoreWebView2(CoreWebView2Environment environment,Control view){Profile=environment.profile;this.view=view;}
        public CoreWebView2Profile Profile{get;}
        public string Source{get;private set;}="about:blank";
        public string DocumentTitle{get;private set;}
        public bool ContainsFullScreenElement{get;private set;}
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<object> DocumentTitleChanged,ContainsFullScreenElementChanged,WindowCloseRequested;
        /// <summary>
        /// Source changes and NavigationStarting fires at once, with no Cancel on its arguments,
        /// and no page is loaded. WebView2 navigates asynchronously and lets a handler cancel.
        /// </summary>
        public void Navigate(string uri){Source=uri;view.Invalidate();NavigationStarting?.Invoke(this,new CoreWebView2NavigationStartingEventArgs{Uri=uri});}
        public void PageLoaded(string title){DocumentTitle=title;DocumentTitleChanged?.Invoke(this,null);NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=true});}
        public void PageFailed(CoreWebView2WebErrorStatus status){NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{WebErrorStatus=status});}
        // The new window goes to the address once the handler's deferral completes, or at once where it took none.
        public CoreWebView2NewWindowRequestedEventArgs OpenWindow(string uri){
            var e=new CoreWebView2NewWindowRequestedEventArgs{Uri=uri};NewWindowRequested?.Invoke(this,e);
            // Where the handler sets neither NewWindow nor Handled, nothing opens in this stub,
            // whereas WebView2 then opens a popup window of its own.
            if(e.deferral==null)e.Open();
            return e;
        }
        public CoreWebView2PermissionState RequestPermission(string uri,CoreWebView2PermissionKind kind){
            var e=new CoreWebView2PermissionRequestedEventArgs{Uri=uri,PermissionKind=kind};PermissionRequested?.Invoke(this,e);
            if(e.State==CoreWebView2PermissionState.Default)return Profile.StateOf(kind,uri);
            if(e.SavesInProfile)Profile.SetPermissionStateAsync(kind,uri,e.State);
            return e.State;
        }
        public void SetFullScreen(bool full){ContainsFullScreenElement=full;ContainsFullScreenElementChanged?.Invoke(this,null);}
        public void CloseWindow(){WindowCloseRequested?.Invoke(this,null);}
    }
    public sealed class CoreWebView2NavigationStartingEventArgs{public string Uri{get;internal set;}}
    public sealed class CoreWebView2NavigationCompletedEventArgs{public bool IsSuccess{get;internal set;}public CoreWebView2WebErrorStatus WebErrorStatus{get;internal set;}}
    public sealed class CoreWebView2PermissionRequestedEventArgs{
        public string Uri{get;internal set;}public CoreWebView2PermissionKind PermissionKind{get;internal set;}
        public CoreWebView2PermissionState State{get;set;}public bool SavesInProfile{get;set;}
    }
    public sealed class CoreWebView2NewWindowRequestedEventArgs{
        internal CoreWebView2Deferral deferral;
        public string Uri{get;internal set;}public bool Handled{get;set;}public CoreWebView2 NewWindow{get;set;}
        public CoreWebView2Deferral GetDeferral(){return deferral=new CoreWebView2Deferral{done=Open};}
        internal void Open(){NewWindow?.Navigate(Uri);}
    }
    public sealed class CoreWebView2Deferral{internal Action done;public void Complete(){done();}}
}

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2:Control{
        public CoreWebView2 CoreWebView2{get;private set;}
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null){
            if(CoreWebView2==null)CoreWebView2=new CoreWebView2(environment??new CoreWebView2Environment(),this);
            return Task.CompletedTask;
        }
        protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(CoreWebView2!=null)TextRenderer.DrawText(e.Graphics,CoreWebView2.Source,Font,new Point(8,8),ForeColor);}
    }
}
