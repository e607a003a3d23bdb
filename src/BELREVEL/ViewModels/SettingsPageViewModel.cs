/*
 * Settings page exposing the close-to-tray option, which is backed directly by the shared
 * AppSettings. Setting the option updates the settings, saves them through the store, and on
 * success updates the status, logs the change and raises TrayPreferenceChanged. On an IO or access
 * failure it restores the old value and shows an error status instead. SaveStatus starts with an
 * informational notice before any save happens.
 */
using System;
using System.Globalization;
using System.IO;
using BELREVEL.Models;
using BELREVEL.Services;

namespace BELREVEL.ViewModels
{
    public sealed class SettingsPageViewModel : PageViewModel
    {
        private readonly AppSettings _settings;
        private readonly JsonSettingsStore _settingsStore;
        private readonly FileLogger _logger;
        private string _saveStatus = "设置仅存储在本机。";

        public SettingsPageViewModel(AppSettings settings, JsonSettingsStore settingsStore, FileLogger logger)
            : base("设置", "配置本机客户端行为")
        {
            _settings = settings;
            _settingsStore = settingsStore;
            _logger = logger;
        }

        public event EventHandler TrayPreferenceChanged;

        public bool MinimizeToTrayOnClose
        {
            get { return _settings.MinimizeToTrayOnClose; }
            set
            {
                if (_settings.MinimizeToTrayOnClose == value)
                {
                    return;
                }

                // The earlier value is kept so that a failed save can roll back both the settings
                // and the bound control.
                bool previousValue = _settings.MinimizeToTrayOnClose;
                _settings.MinimizeToTrayOnClose = value;
                // The notification is raised before saving so the UI updates immediately. A
                // rollback raises it again with the restored value.
                OnPropertyChanged("MinimizeToTrayOnClose");

                try
                {
                    _settingsStore.Save(_settings);
                    SaveStatus = "设置已保存。";
                    _logger.Info("关闭窗口时隐藏至系统托盘：" + value.ToString(CultureInfo.InvariantCulture) + "。");

                    // The handler is copied to a local so that a listener unsubscribing between
                    // the null check and the call cannot cause a null invocation. The event is
                    // raised only after a successful save.
                    EventHandler preferenceChanged = TrayPreferenceChanged;
                    if (preferenceChanged != null)
                    {
                        preferenceChanged(this, EventArgs.Empty);
                    }
                }
                catch (IOException)
                {
                    // The restore and second notification put the shared settings and the bound
                    // control back to the earlier value, so they agree again.
                    _settings.MinimizeToTrayOnClose = previousValue;
                    OnPropertyChanged("MinimizeToTrayOnClose");
                    SaveStatus = "无法保存设置，请检查本地文件权限。";
                    _logger.Error("无法保存本机设置。");
                }
                catch (UnauthorizedAccessException)
                {
                    _settings.MinimizeToTrayOnClose = previousValue;
                    OnPropertyChanged("MinimizeToTrayOnClose");
                    SaveStatus = "无法保存设置，请检查本地文件权限。";
                    _logger.Error("无法保存本机设置。");
                }
            }
        }

        public string SaveStatus
        {
            get { return _saveStatus; }
            // The setter is private, so the status text changes only as a result of save attempts
            // inside this class.
            private set { SetProperty(ref _saveStatus, value); }
        }
    }
}
