/*
 * Paints decoded remote frames, shows link statistics, and turns local mouse, wheel and keyboard
 * input into remote input messages, with screenshots and a drawing overlay alongside. Each frame
 * update picks between the GPU video surface and the CPU bitmap; CPU updates merge their dirty
 * rows under _pendingLock and post a single Blit to the UI thread. Pointer and key handlers map
 * positions into decoder pixels through ToRemote and send input only while _control and HasBaton
 * hold. _keysDown and _buttonsDown record what was pressed remotely so releases can be matched.
 * Drawing collects stroke points in remote pixels and flushes them in batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TaltaVo.App.Input;
using TaltaVo.App.Localization;
using TaltaVo.Capture;
using TaltaVo.Capture.Windows;
using TaltaVo.Core.Protocol;
using TaltaVo.Services;

namespace TaltaVo.App.Views;

public partial class SessionView : UserControl
{
	/// <summary>
	/// Rows run from minY up to but not including maxY, because Blit copies rows minY to maxY - 1.
	/// </summary>
	private void OnFrameUpdated(int minX, int minY, int maxX, int maxY)
	{
		if (_gpuVideo && _client.Video is IYuvSource yuvSource)
		{
			// When the GPU surface has failed, the source goes back to CPU painting; if the
			// surface was showing, the whole frame is repainted because the bitmap may be stale.
			if (VideoSurface.Failed)
			{
				if (!yuvSource.CpuPaint)
				{
					yuvSource.CpuPaint = true;
				}
				if (_gpuShowing)
				{
					_gpuShowing = false;
					minY = 0;
					maxY = _decoder?.Height ?? maxY;
				}
			}
			else
			{
				// A new source resets _yuvSeq to 0 so its first frame counts as new; CPU painting
				// is turned off only while the surface works.
				if (!ReferenceEquals(yuvSource, _yuv))
				{
					_yuv = yuvSource;
					_yuvSeq = 0L;
					if (yuvSource is VideoDecoder decoder)
					{
						decoder.PublishForGpu = true;
					}
					if (VideoSurface.Works)
					{
						yuvSource.CpuPaint = false;
					}
				}
				long seq = yuvSource.Latest?.Seq ?? 0;
				// A changed sequence number means a fresh frame is ready for the GPU surface.
				if (seq != _yuvSeq)
				{
					_yuvSeq = seq;
					_gpuShowing = true;
					// Read before the post, so the return below decides on the state at this
					// moment; with handoff the CPU blit is skipped entirely.
					bool handoff = VideoSurface.Works && !yuvSource.CpuPaint;
					Dispatcher.UIThread.Post(delegate
					{
						VideoSurface.Source = yuvSource;
						VideoSurface.IsVisible = true;
						VideoSurface.InvalidateVisual();
					}, DispatcherPriority.Render);
					if (handoff)
					{
						if (_firstPaintMs == 0L)
						{
							Dispatcher.UIThread.Post(delegate
							{
								// Checked again inside the delegate because several posts can be
								// queued before the first one runs.
								if (_firstPaintMs == 0L)
								{
									_firstPaintMs = Environment.TickCount64;
								}
								HideCard();
							});
						}
						return;
					}
				}
				else if (_gpuShowing)
				{
					// No new GPU frame while the surface is showing: the surface is hidden and the
					// full height is repainted from the CPU frame.
					_gpuShowing = false;
					Dispatcher.UIThread.Post(delegate
					{
						VideoSurface.IsVisible = false;
					}, DispatcherPriority.Render);
					minY = 0;
					maxY = _decoder?.Height ?? maxY;
				}
			}
		}
		else if (_gpuShowing)
		{
			// The GPU path is not in use at all, so a visible surface is hidden and the full frame
			// is repainted.
			_gpuShowing = false;
			Dispatcher.UIThread.Post(delegate
			{
				VideoSurface.IsVisible = false;
			}, DispatcherPriority.Render);
			minY = 0;
			maxY = _decoder?.Height ?? maxY;
		}
		// Ranges merge until Blit runs, and only the caller that finds _blitQueued clear posts;
		// rows 10-20 then 50-60 become one blit of rows 10-60.
		lock (_pendingLock)
		{
			_pendingMinY = Math.Min(_pendingMinY, minY);
			_pendingMaxY = Math.Max(_pendingMaxY, maxY);
			if (_blitQueued)
			{
				return;
			}
			_blitQueued = true;
		}
		Dispatcher.UIThread.Post(delegate
		{
			Safe.Invoke(Blit, "frame blit");
		}, DispatcherPriority.Render);
	}

	private void Blit()
	{
		if (_bitmap is null || _decoder is null)
		{
			// The flag is cleared so later frames can post again; the pending range is kept for
			// the next Blit.
			lock (_pendingLock)
			{
				_blitQueued = false;
			}
		}
		else
		{
			int minY;
			int maxY;
			lock (_pendingLock)
			{
				minY = _pendingMinY;
				maxY = _pendingMaxY;
				// Resets to an empty range (MaxValue, -1) so the next Min/Max merge starts fresh.
				_pendingMinY = int.MaxValue;
				_pendingMaxY = -1;
				_blitQueued = false;
			}
			// maxY below 0 means no rows are pending; a size mismatch means the bitmap no longer
			// matches the decoder, so nothing is copied.
			if (maxY < 0 || _bitmap.PixelSize.Width != _decoder.Width || _bitmap.PixelSize.Height != _decoder.Height)
			{
				return;
			}
			int stride = _decoder.Stride;
			maxY = Math.Min(maxY, _decoder.Height);
			using (ILockedFramebuffer framebuffer = _bitmap.Lock())
			{
				unsafe
				{
					fixed (byte* source = _decoder.Frame)
					{
						byte* target = (byte*)framebuffer.Address;
						for (int i = minY; i < maxY; i++)
						{
							// Each row copies stride bytes into a bitmap row of RowBytes capacity;
							// Buffer.MemoryCopy throws if stride is larger than RowBytes.
							Buffer.MemoryCopy(source + (long)i * stride, target + (long)i * framebuffer.RowBytes, framebuffer.RowBytes, stride);
						}
					}
				}
			}
			RemoteImage.InvalidateVisual();
			if (_firstPaintMs == 0L)
			{
				_firstPaintMs = Environment.TickCount64;
			}
			HideCard();
		}
	}

	private void RefreshStats()
	{
		if (!_active)
		{
			return;
		}
		ViewerStats stats = _client.Stats;
		FpsText.Text = $"{stats.Fps} fps";
		// Bytes per second to megabits: 2,500,000 B/s × 8 / 1e6 shows "20.0 Mb/s".
		RateText.Text = $"{stats.BytesPerSecond * 8.0 / 1e6:0.0} Mb/s";
		// A negative RTT means no measurement yet and shows a dash.
		LatencyText.Text = ((stats.RttMs < 0) ? "— ms" : $"{stats.RttMs} ms · host {stats.HostCaptureMs + stats.HostEncodeMs} ms · decode {stats.DecodeMs} ms");
		CodecText.Text = ((stats.VideoFps > 0) ? "H.264 → lossless" : "lossless ✓");
		CodecText.Foreground = new SolidColorBrush(Color.Parse(((stats.VideoFps > 0) ? "#19D3FF" : "#2EE59D")));
		RecButton.Classes.Set("live", _client.IsRecording);
	}

	/// <summary>
	/// Undoes ViewTransform's scale and offset, then clamps to the frame; with scale 0.5 and offset
	/// 100, pointer x 300 gives (300-100)/0.5 = 400.
	/// </summary>
	private bool ToRemote(PointerEventArgs e, out int x, out int y)
	{
		x = y = 0;
		if (_decoder is null)
		{
			return false;
		}
		Point position = e.GetPosition(RemoteImage);
		var (scaleX, scaleY, offsetX, offsetY) = ViewTransform(RemoteImage.Bounds);
		position = new Point((position.X - offsetX) / scaleX, (position.Y - offsetY) / scaleY);
		x = (int)Math.Clamp(position.X, 0.0, _decoder.Width - 1);
		y = (int)Math.Clamp(position.Y, 0.0, _decoder.Height - 1);
		return true;
	}

	private void OnPointerMoved(object? sender, PointerEventArgs e)
	{
		if (!ToRemote(e, out var x, out var y))
		{
			return;
		}
		// Without the baton or control mode, the position goes out as a team pointer and no input
		// is sent.
		if (!HasBaton || !_control)
		{
			SendTeamPointer(x, y);
			return;
		}
		if (x == _lastX && y == _lastY)
		{
			return;
		}
		_lastX = x;
		_lastY = y;
		// Moves go out at most once per MoveIntervalMs; a move arriving sooner schedules SendMove
		// for the remaining time, and _moveScheduled keeps a second timer from being queued.
		if (Environment.TickCount64 - _lastMoveTicks >= MoveIntervalMs)
		{
			_lastMoveTicks = Environment.TickCount64;
			InputMessage message = InputMessage.Move(x, y);
			_client.SendInput(ref message);
			return;
		}
		if (!_moveScheduled)
		{
			_moveScheduled = true;
			DispatcherTimer.RunOnce(SendMove, TimeSpan.FromMilliseconds(MoveIntervalMs - (Environment.TickCount64 - _lastMoveTicks)), DispatcherPriority.Input);
		}
	}

	/// <summary>
	/// Press and release kinds map to the same button; with _swapButtons only Left and Right trade
	/// places.
	/// </summary>
	private MouseButtonId ToButton(PointerUpdateKind k)
	{
		MouseButtonId b = k switch
		{
			PointerUpdateKind.LeftButtonPressed or PointerUpdateKind.LeftButtonReleased => MouseButtonId.Left,
			PointerUpdateKind.RightButtonPressed or PointerUpdateKind.RightButtonReleased => MouseButtonId.Right,
			PointerUpdateKind.MiddleButtonPressed or PointerUpdateKind.MiddleButtonReleased => MouseButtonId.Middle,
			PointerUpdateKind.XButton1Pressed or PointerUpdateKind.XButton1Released => MouseButtonId.X1,
			PointerUpdateKind.XButton2Pressed or PointerUpdateKind.XButton2Released => MouseButtonId.X2,
			_ => MouseButtonId.None
		};
		if (_swapButtons)
		{
			return (b == MouseButtonId.Right) ? MouseButtonId.Left : ((b == MouseButtonId.Left) ? MouseButtonId.Right : b);
		}
		return b;
	}

	private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		// Focus on RemoteImage is what lets KeysGoRemote route keys to the remote side.
		RemoteImage.Focus();
		if (_control && !HasBaton)
		{
			NoControlHint();
		}
		else
		{
			if (!_control || !ToRemote(e, out var x, out var y))
			{
				return;
			}
			MouseButtonId button = ToButton(e.GetCurrentPoint(RemoteImage).Properties.PointerUpdateKind);
			if (button != MouseButtonId.None)
			{
				// Resetting the move clock throttles the next move relative to the press.
				_lastMoveTicks = Environment.TickCount64;
				InputMessage message = InputMessage.MouseBtn(button, down: true, x, y);
				// Modifier flags are attached to presses only; the release message carries none.
				message.Flags = KeyMap.Flags(e.KeyModifiers);
				_client.SendInput(ref message);
				_buttonsDown.Add(button);
				e.Handled = true;
			}
		}
	}

	private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
	{
		if (!_control || !HasBaton || !ToRemote(e, out var x, out var y))
		{
			return;
		}
		MouseButtonId button = ToButton(e.GetCurrentPoint(RemoteImage).Properties.PointerUpdateKind);
		if (button != MouseButtonId.None)
		{
			InputMessage message = InputMessage.MouseBtn(button, down: false, x, y);
			_client.SendInput(ref message);
			_buttonsDown.Remove(button);
			e.Handled = true;
		}
	}

	private void OnPointerWheel(object? sender, PointerWheelEventArgs e)
	{
		if (!_control || !HasBaton || !ToRemote(e, out var x, out var y))
		{
			return;
		}
		// One wheel notch is 120 units: Delta.Y 1.0 sends 120, and -0.5 sends -60, negated when
		// _reverseWheel is set.
		double direction = (_reverseWheel ? (-1.0) : 1.0);
		InputMessage message = InputMessage.Wheel((short)(e.Delta.Y * 120.0 * direction), (short)(e.Delta.X * 120.0 * direction), x, y);
		_client.SendInput(ref message);
		e.Handled = true;
	}

	private bool KeysGoRemote
	{
		get
		{
			// Typing stays local while a TextBox has focus; any other focused element counts only
			// if it sits inside this view, and no focus at all counts as remote.
			if (!_control || !HasBaton || !_active || !_connected || _selecting)
			{
				return false;
			}
			IInputElement? focusedElement = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
			if (focusedElement is TextBox)
			{
				return false;
			}
			if (focusedElement is not null && !ReferenceEquals(focusedElement, RemoteImage))
			{
				if (focusedElement is Visual child)
				{
					return this.IsVisualAncestorOf(child);
				}
				return false;
			}
			return true;
		}
	}

	private static ushort VirtualKeyOf(KeyEventArgs e)
	{
		// When the logical key has no mapping, the physical key position is used instead.
		ushort vk = KeyMap.ToVirtualKey(e.Key);
		if (vk == 0)
		{
			return KeyMap.FromPhysical(e.PhysicalKey);
		}
		return vk;
	}

	private static bool IsCharacterKey(ushort vk)
	{
		// True for 32, 48-57, 65-90, 96-111 except 108, 186-192, 219-223 and 226; every other code
		// is false.
		if (vk != 32 && (vk < 48 || vk > 57) && (vk < 65 || vk > 90) && ((vk < 96 || vk > 111 || vk == 108) && (vk < 186 || vk > 192) && (vk < 219 || vk > 223)))
		{
			return vk == 226;
		}
		return true;
	}

	private bool SendsAsText(KeyEventArgs e, ushort vk)
	{
		if (!_typeChars || !IsCharacterKey(vk))
		{
			return false;
		}
		// Shift is ignored; only Control, Alt and Meta decide.
		KeyModifiers keyModifiers = e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta);
		if (keyModifiers == KeyModifiers.None)
		{
			return true;
		}
		// On Windows, Control+Alt still counts as text when the key symbol is a printable
		// character.
		if (keyModifiers == (KeyModifiers.Control | KeyModifiers.Alt) && OperatingSystem.IsWindows())
		{
			string? keySymbol = e.KeySymbol;
			if (keySymbol != null && keySymbol.Length > 0)
			{
				return !char.IsControl(keySymbol[0]);
			}
		}
		return false;
	}

	private void ReleaseRemoteKeys()
	{
		foreach (ushort key in _keysDown)
		{
			InputMessage message = InputMessage.KeyEvent(key, down: false);
			_client.SendInput(ref message);
		}
		_keysDown.Clear();
	}

	private void OnKeyDown(object? sender, KeyEventArgs e)
	{
		// Escape first ends a selection, then drawing; F11 is always handled locally.
		if (_selecting && e.Key == Key.Escape)
		{
			EndSelect();
			e.Handled = true;
		}
		else if (DrawLayer.IsVisible && e.Key == Key.Escape)
		{
			EndDraw();
			e.Handled = true;
		}
		else if (e.Key == Key.F11)
		{
			Fullscreen_Click(null, new RoutedEventArgs());
			e.Handled = true;
		}
		else
		{
			if (!KeysGoRemote)
			{
				return;
			}
			ushort vk = VirtualKeyOf(e);
			if (vk == 0)
			{
				return;
			}
			// Control with vk 86 pastes clipboard files to the remote side when the clipboard
			// holds any; the matching key-up is then swallowed.
			if (vk == 86 && (e.KeyModifiers & KeyModifiers.Control) != KeyModifiers.None && _hostClipFiles && OperatingSystem.IsWindows())
			{
				List<string> files = Win32Clipboard.GetFiles();
				if (files.Count > 0)
				{
					_swallowVUp = true;
					e.Handled = true;
					Safe.Fire(PasteFilesToRemoteAsync(files), "paste files to remote");
					return;
				}
				if (Win32Clipboard.HasFiles)
				{
					// Files exist but could not be read, so this is logged and the keystroke goes
					// on as normal.
					FileLog.Write("Session " + _name + ": the clipboard holds files but could not be read (another program has it open)");
				}
			}
			if (SendsAsText(e, vk))
			{
				// In text mode the key-down is dropped and OnTextInput sends the character;
				// OnTextInput resets the counter, so a 7th straight key without text turns text
				// mode off, saves it, and sends this key as a keystroke.
				if (++_charKeysWithoutText <= 6)
				{
					return;
				}
				_typeChars = false;
				_settings.TypeCharacters = false;
				SavePrefs();
				UpdateMenuChecks();
				ShowBanner(L10n.T("TypeCharsUnavailable"), "#FFB224");
			}
			InputMessage message = InputMessage.KeyEvent(vk, down: true);
			message.Flags = KeyMap.Flags(e.KeyModifiers);
			_client.SendInput(ref message);
			// Recording the key lets OnKeyUp and ReleaseRemoteKeys send its release later.
			_keysDown.Add(vk);
			e.Handled = true;
		}
	}

	private void OnKeyUp(object? sender, KeyEventArgs e)
	{
		// The key is resolved before gating, so a key pressed remotely still gets its release
		// after focus moves away.
		ushort vk = VirtualKeyOf(e);
		if (vk == 0)
		{
			return;
		}
		if (!KeysGoRemote)
		{
			if (_keysDown.Remove(vk))
			{
				InputMessage message = InputMessage.KeyEvent(vk, down: false);
				_client.SendInput(ref message);
			}
		}
		else if (vk == 86 && _swallowVUp)
		{
			_swallowVUp = false;
			e.Handled = true;
		}
		else if (!_keysDown.Remove(vk) && _typeChars && IsCharacterKey(vk))
		{
			e.Handled = true;
		}
		else
		{
			if (vk == 67 && (e.KeyModifiers & KeyModifiers.Control) != KeyModifiers.None && _hostClipFiles)
			{
				// After Control+C with host clipboard files, the clipboard copy is refreshed 400
				// ms later.
				DispatcherTimer.RunOnce(RefreshClipboardCopy, TimeSpan.FromMilliseconds(400.0));
			}
			InputMessage message = InputMessage.KeyEvent(vk, down: false);
			_client.SendInput(ref message);
			e.Handled = true;
		}
	}

	private void OnTextInput(object? sender, TextInputEventArgs e)
	{
		if (!KeysGoRemote)
		{
			return;
		}
		if (_typeChars && !string.IsNullOrEmpty(e.Text))
		{
			_charKeysWithoutText = 0;
			foreach (char c in e.Text)
			{
				// Control characters below space and DEL are dropped.
				if (c >= ' ' && c != '\u007f')
				{
					InputMessage message = InputMessage.Char(c);
					_client.SendInput(ref message);
				}
			}
		}
		// Marked handled even when text mode is off, so the text does not reach local controls.
		e.Handled = true;
	}

	/// <summary>
	/// Presses in order and releases in reverse: (a, b, c) sends a↓ b↓ c↓ c↑ b↑ a↑.
	/// </summary>
	private void SendCombo(params ushort[] vks)
	{
		foreach (ushort key in vks)
		{
			InputMessage message = InputMessage.KeyEvent(key, down: true);
			_client.SendInput(ref message);
		}
		for (int i = vks.Length - 1; i >= 0; i--)
		{
			InputMessage message = InputMessage.KeyEvent(vks[i], down: false);
			_client.SendInput(ref message);
		}
	}

	private void Cad_Click(object? sender, RoutedEventArgs e)
	{
		InputMessage message = InputMessage.Command(InputCommand.CtrlAltDel);
		_client.SendInput(ref message);
	}

	private void Lock_Click(object? sender, RoutedEventArgs e)
	{
		_client.SendSession(new SessionMessage
		{
			T = "lock"
		});
	}

	private void Refresh_Click(object? sender, RoutedEventArgs e)
	{
		InputMessage message = InputMessage.Command(InputCommand.Refresh);
		_client.SendInput(ref message);
	}

	private async void Screenshot_Click(object? sender, RoutedEventArgs e)
	{
		if (_bitmap is null)
		{
			return;
		}
		try
		{
			// DoNotVerify returns the Pictures path even if the folder is missing; CreateDirectory
			// then makes the subfolder.
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "TaltaVo");
			Directory.CreateDirectory(dir);
			// Dots stand in for colons in the time, since Windows file names cannot contain
			// colons.
			string file = Path.Combine(dir, $"TaltaVo {_name} {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
			await Task.Run(delegate
			{
				_bitmap.Save(file);
			});
			ShowBanner(L10n.T("Saved") + " " + file, "#8DE8BE");
		}
		catch (Exception ex)
		{
			Safe.Report(ex, "screenshot");
			// An exception from the banner itself is swallowed so this async void handler never
			// throws.
			try
			{
				ShowBanner("Screenshot failed: " + ex.Message, "#FF8A9A");
			}
			catch
			{
			}
		}
	}

	private static IBrush Br(string c)
	{
		return new SolidColorBrush(Color.Parse(c));
	}

	private void DrawMenu_Click(object? sender, RoutedEventArgs e)
	{
		StartDraw();
	}

	private void ToggleTalk()
	{
		bool talk = !_client.Talking;
		if (!_client.SetTalk(talk))
		{
			ShowBanner(L10n.T("MicUnavailable"), "#FFB224");
		}
		else
		{
			AddSystemLine(L10n.T(talk ? "TalkStarted" : "TalkStopped"));
		}
	}

	private void StartDraw()
	{
		if (!_connected)
		{
			return;
		}
		// Calling this while drawing is visible turns drawing off.
		if (DrawLayer.IsVisible)
		{
			EndDraw();
			return;
		}
		// Palette buttons are built only while fewer than six children exist; they are inserted
		// from index 2 in PenColors order.
		if (DrawPalette.Children.Count < 6)
		{
			foreach (string color in PenColors)
			{
				Button button = new Button
				{
					Width = 20.0,
					Height = 20.0,
					Padding = new Thickness(0.0),
					CornerRadius = new CornerRadius(10.0),
					Background = Br(color),
					BorderBrush = Brushes.White,
					BorderThickness = new Thickness((color == _penColor) ? 2 : 0),
					Tag = color,
					VerticalAlignment = VerticalAlignment.Center
				};
				button.Click += delegate(object? s, RoutedEventArgs _)
				{
					// Choosing a colour moves the 2-pixel border to the matching string-tagged
					// button.
					_penColor = (string)((Control)s!).Tag!;
					foreach (Button item in DrawPalette.Children.OfType<Button>().Where(x => x.Tag is string))
					{
						item.BorderThickness = new Thickness(((string)item.Tag! == _penColor) ? 2 : 0);
					}
				};
				DrawPalette.Children.Insert(2 + Array.IndexOf(PenColors, color), button);
			}
		}
		DrawLayer.IsVisible = true;
		DrawBar.IsVisible = true;
		AddSystemLine(L10n.T("DrawStarted"));
	}

	private void EndDraw()
	{
		DrawLayer.IsVisible = false;
		DrawBar.IsVisible = false;
		// Local strokes are discarded, and focus goes back to RemoteImage so keys go remote again.
		DrawLayer.Children.Clear();
		_localStroke = null;
		RemoteImage.Focus();
	}

	private void DrawDone_Click(object? sender, RoutedEventArgs e)
	{
		EndDraw();
	}

	private void DrawClear_Click(object? sender, RoutedEventArgs e)
	{
		_client.ClearDrawing();
		DrawLayer.Children.Clear();
	}

	private void Draw_Pressed(object? sender, PointerPressedEventArgs e)
	{
		if (_decoder is null)
		{
			return;
		}
		// A right-click ends drawing instead of starting a stroke.
		if (e.GetCurrentPoint(DrawLayer).Properties.IsRightButtonPressed)
		{
			EndDraw();
			return;
		}
		// Each stroke gets a new id and an empty point buffer before its first point.
		_strokeId++;
		_strokePoints.Clear();
		_localStroke = new Avalonia.Controls.Shapes.Polyline
		{
			Stroke = Br(_penColor),
			StrokeThickness = 4.0,
			StrokeLineCap = PenLineCap.Round,
			StrokeJoin = PenLineJoin.Round,
			IsHitTestVisible = false
		};
		DrawLayer.Children.Add(_localStroke);
		AddDrawPoint(e);
		// Capturing the pointer keeps moves and the release coming even outside the layer.
		e.Pointer.Capture(DrawLayer);
	}

	private void Draw_Moved(object? sender, PointerEventArgs e)
	{
		if (_localStroke is not null)
		{
			AddDrawPoint(e);
			// Points are flushed every 40 ms or once 120 values (60 points) are buffered.
			if (Environment.TickCount64 - _lastDrawSend >= 40 || _strokePoints.Count >= 120)
			{
				FlushDraw(keepLast: true);
			}
		}
	}

	private void Draw_Released(object? sender, PointerReleasedEventArgs e)
	{
		if (_localStroke is not null)
		{
			AddDrawPoint(e);
			FlushDraw(keepLast: false);
			e.Pointer.Capture(null);
			// Held in a local because _localStroke is cleared; the finished line is removed from
			// the layer 900 ms later.
			Avalonia.Controls.Shapes.Polyline done = _localStroke;
			_localStroke = null;
			DispatcherTimer.RunOnce(delegate
			{
				DrawLayer.Children.Remove(done);
			}, TimeSpan.FromMilliseconds(900.0));
		}
	}

	private void AddDrawPoint(PointerEventArgs e)
	{
		if (_decoder is not null && _localStroke is not null)
		{
			Point remotePoint = ToRemotePoint(e);
			// Remote pixels are stored as flat x,y integer pairs, while the local polyline uses
			// layer coordinates.
			_strokePoints.Add((int)remotePoint.X);
			_strokePoints.Add((int)remotePoint.Y);
			_localStroke.Points.Add(e.GetPosition(DrawLayer));
		}
	}
}
