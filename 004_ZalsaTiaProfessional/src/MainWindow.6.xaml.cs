using Karaoke.Cdg;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using ZalsaTia.Professional.Models;
using ZalsaTia.Professional.Services;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingFontFamily = System.Drawing.FontFamily;
using Window = System.Windows.Window;
using Path = System.IO.Path;

namespace ZalsaTia.Professional
{
    public partial class MainWindow
    {
        private static readonly TimeSpan AutomaticUpdateCheckInterval = TimeSpan.FromHours(24);
        private static readonly Regex DigitsOnlyRegex = new("^[0-9]+$");

        private sealed record PlaylistQueueSourceItem(PlaylistEntry Entry, int Position);
        private sealed record PlaylistQueueRoundItem(PlaylistEntry Entry, int Round, int SingerOrder, int OriginalPosition);

        private void AttachPlaylistRowEventSetters(Style rowStyle)
        {
            rowStyle.Setters.Add(new EventSetter(
                UIElement.PreviewMouseRightButtonDownEvent,
                new MouseButtonEventHandler(PlaylistDataGridRow_PreviewMouseRightButtonDown)));
            rowStyle.Setters.Add(new EventSetter(
                System.Windows.Controls.Control.MouseDoubleClickEvent,
                new MouseButtonEventHandler(PlaylistDataGridRow_MouseDoubleClick)));
        }

        /// <summary>
        /// Toggles online requests: when they are off it only opens setup, and when they are on it
        /// tears the session down. As an async void click handler, any exception escaping the try
        /// would be unobserved, so failures are shown in a message box instead.
        /// </summary>
        private async void HandleOnlineRequestsButtonClickAsync()
        {
            if (!AreOnlineRequestsEnabled())
            {
                OpenOnlineRequestsSetup();
                return;
            }

            // The button is disabled for the whole await so a second click cannot start an
            // overlapping disable while the first is still running.
            OnlineRequestsButton.IsEnabled = false;
            // Polling and notifications stop before the session is disabled, so no poll runs
            // against a session that is being torn down.
            _onlineRequestPollingTimer.Stop();
            StopOnlineRequestNotifications();

            try
            {
                await DisableOnlineRequestSessionAsync();
                _settingsService.Save(_settings);
                // The background path is resolved again after saving, because disabling requests
                // can change which image applies.
                _backgroundImagePath = ResolveBackgroundImagePath(_settings.PlaybackBackgroundImagePath);
                UpdatePreviewBackgroundImage();

                _mediaWindow?.SetCompletionBackground(_backgroundImagePath);
            }
            catch (Exception exception)
            {
                MessageBox.Show(
                    this,
                    exception.Message,
                    "Disable Online Requests Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // These steps run even when disabling fails, so polling, the button state and the
                // button's enabled flag follow the real setting rather than staying stopped.
                UpdateOnlineRequestPollingState();
                UpdateOnlineRequestsButton();
                OnlineRequestsButton.IsEnabled = true;
            }
        }
    }
}
