using GrxCAD.ApplicationServices;
using System;
using System.IO;
using System.Reflection;

namespace acad_mivovo {
  /// <summary>
  /// Lazily created singleton holding plugin folders, browser setup and versions. It is not
  /// thread-safe; concurrent first access may create two instances.
  /// </summary>
  public class Settings {

    private static Settings instance;

    public static Settings Instance
    {
      get
      {
        if (instance == null)
        {
          instance = new Settings();
        }
        return instance;
      }
    }

    private Settings()
    {
    }

    public string LangVersion { get; set; }

    public string PluginVersion
    {
      get { return "1.0"; }
    }

    public string DefaultFont
    {
      get
      {
        return "Tahoma";
      }
    }

    /// <summary>
    /// Plugins' root directory where atomatic updater stores downloaded plugins
    /// </summary>    
    private string RootResourcesDir
    {
      // The per-user roaming folder is shared by downloads and cookies. Getters below create
      // subfolders on demand.
      get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SolveRia Tools\\"; }
    }

    /// <summary>
    /// Path to currently executed plugin's assembly
    /// </summary>
    public string CurrentAssembly
    {
      get { return Assembly.GetExecutingAssembly().Location; }
    }


    /// <summary>
    /// Dir to root plugin's dir of currently executed plugin assembly
    /// </summary>    
    public string CurrentAssemblyDir
    {
      get { return Path.GetDirectoryName(CurrentAssembly) + "\\"; }
    }    

    /// <summary>
    /// Directory where downloader stores temporary files
    /// </summary>
    public string FilesDir
    {
      get
      {
        var path = RootResourcesDir + "Files\\";
        if (!Directory.Exists(path))
          Directory.CreateDirectory(path);
        return path;
      }
    }    

    /// <summary>
    /// Acad's dir for hatch pattern storage
    /// </summary>
    public string HatchDir
    {
      get
      {
        // Uses the CAD's roamable support folder so that downloaded hatch patterns can be found by
        // name.
        var path = Application.GetSystemVariable("ROAMABLEROOTPREFIX").ToString() + "\\Support\\";
        if (!Directory.Exists(path))
          Directory.CreateDirectory(path);
        return path;
      }
    }

    /// <summary>
    /// Locale 1029 maps to Czech; every other id falls back to English.
    /// </summary>
    public void SetZwLocale(int localeId)
    {
      if (localeId == 1029) { locale = "cs-CZ"; return; }

      locale = "en-US";
    }

    private string locale;

    /// <summary>
    /// Dir where plugin's resource files are stored
    /// </summary>
    public string BlocksDir
    {
      // Blocks and Resources sit beside the assembly's folder, one level up.
      get { return Path.GetFullPath(Path.Combine(CurrentAssemblyDir, "..\\Blocks\\")); }
    }

    /// <summary>
    /// Storage path for persisent cookies
    /// </summary>
    public string CookiesDir
    {
      get
      {        
        var path = RootResourcesDir + "Cookies\\gscad\\";
        if (!Directory.Exists(path))
          Directory.CreateDirectory(path);
        return path;
      }
    }

    /// <summary>
    /// Dir where common resources are stored
    /// </summary>
    public string ResourcesDir
    {
      get { return Path.GetFullPath(Path.Combine(CurrentAssemblyDir, "..\\Resources\\")); }
    }

    /// <summary>
    /// root dir for apps plugins (updater, revit addins, etc.)
    /// </summary>
    public string PluginsAppDir
    {
      get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Autodesk\\ApplicationPlugins\\"; }
    }

    /// <summary>
    /// root dir for program's plugins (cad arch plugin)
    /// </summary>
    public string PluginsProgramDir
    {
      get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\Autodesk\\ApplicationPlugins\\"; }
    }

    /// <summary>
    /// Full path to the updater executable
    /// </summary>
    public string UpdaterApp
    {
      get { return CurrentAssemblyDir + "solveria-updater.exe"; }
    }    

    /// <summary>
    /// Plugin bundle dir name in ApplicationPlugins root dir
    /// </summary>
    public string PluginDir
    {
      get { return "solveria-acad-tools.bundle"; }
    }

    public CefSharp.CefSettings CefSettings
    {
      get
      {
        CefSharp.CefSettings cs = new CefSharp.CefSettings()
        {
          BrowserSubprocessPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\CefSharp.BrowserSubprocess.exe",
          LocalesDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\locales\\",
          CachePath = Path.GetTempPath() + "\\CefCache\\",
          PersistSessionCookies = true,
          Locale = App.lang
        };

        cs.LogSeverity = CefSharp.LogSeverity.Disable;

        var pinfo = acad_mivovo.Common.Proxy.ProxyConfig.GetProxyInformation();

        // Copies the system proxy mode into Chromium switches. Other access types add no switch
        // and leave Chromium's default.
        switch (pinfo.AccessType)
        {
          case acad_mivovo.Common.Proxy.InternetOpenType.Direct:
            cs.CefCommandLineArgs.Add("no-proxy-server", "1");
            break;

          case acad_mivovo.Common.Proxy.InternetOpenType.Proxy:
            cs.CefCommandLineArgs.Add("proxy-server", pinfo.ProxyAddress);
            break;

          case acad_mivovo.Common.Proxy.InternetOpenType.PreConfig:
            cs.CefCommandLineArgs.Add("proxy-auto-detect", "1");
            break;
        }

        return cs;
      }
    }

    public string getCuixFile(string lang)
    {
      return ResourcesDir + string.Format("solveria_{0}.cuix", lang);
    }

    public string Version
    {
      get
      {
        return "2017";
      }
    }
  }
}
