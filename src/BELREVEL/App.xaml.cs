/*
 * Runs the WPF client as one instance per Windows session. A named mutex decides whether this
 * process continues. A second launch broadcasts a registered window message so the running copy
 * can show its window, then exits. The process that owns the mutex loads the encrypted settings
 * and builds the logger, settings store, main view model and main window from them. It releases
 * the mutex on exit. If reading the settings fails, startup stops before any view model exists and
 * the settings file is left as it is.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Threading;
using BELREVEL.Models;
using BELREVEL.Services;
using BELREVEL.ViewModels;
using BELREVEL.Views;

namespace BELREVEL
{
    public partial class App : Application
    {
        /// <summary>
        /// RegisterWindowMessage returns the same id to every process that registers this string,
        /// which lets a second launch and the running window agree on the message; zero means
        /// registration failed.
        /// </summary>
        internal static readonly uint ShowMainWindowMessage = RegisterWindowMessage("BELREVEL.ShowMainWindow.56C9EE7B-0C0B-43C3-9C31-58A27DDE1625");
        private Mutex _instanceMutex;
        private bool _ownsInstanceMutex;
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string message);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool createdNew;
            // The Local prefix scopes the name to the current Windows session; when createdNew is
            // false another process already holds the name and this process is not granted
            // ownership.
            _instanceMutex = new Mutex(true, @"Local\BELREVEL.Client.56C9EE7B-0C0B-43C3-9C31-58A27DDE1625", out createdNew);
            if (!createdNew)
            {
                // 0xffff is the broadcast window handle, so every top-level window gets the
                // message; the post is skipped when registration returned zero.
                if (ShowMainWindowMessage != 0) PostMessage(new IntPtr(0xffff), ShowMainWindowMessage, IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }
            // Recorded so OnExit releases only a mutex this process acquired, because ReleaseMutex
            // throws when the caller does not own it.
            _ownsInstanceMutex = true;
            FileLogger logger = new FileLogger();
            JsonSettingsStore store = new JsonSettingsStore();
            AppSettings settings;
            try { settings = store.Load(); }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not its message.
                logger.Error("本机设置解密或读取失败：" + ex.GetType().Name);
                MessageBox.Show("无法安全读取本机设置，原文件未被覆盖。请检查当前 Windows 用户配置，或联系 BELREVEL 支持。", "BELREVEL 游戏加速器", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            logger.Info("程序正在启动。");
            MainViewModel model = new MainViewModel(settings, store, logger);
            MainWindow window = new MainWindow(model, settings, logger);
            MainWindow = window;
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Ownership is released before Dispose so another launch can acquire the name once
            // this process exits.
            if (_ownsInstanceMutex && _instanceMutex != null)
            {
                _instanceMutex.ReleaseMutex();
                _ownsInstanceMutex = false;
            }
            if (_instanceMutex != null)
            {
                _instanceMutex.Dispose();
                _instanceMutex = null;
            }
            base.OnExit(e);
        }
    }
}
