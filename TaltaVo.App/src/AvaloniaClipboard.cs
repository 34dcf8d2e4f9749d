using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using TaltaVo.Services;
namespace TaltaVo.App;public sealed class AvaloniaClipboard(Func<TopLevel> top):IClipboardBackend{public Task<string?> GetTextAsync()=>Dispatcher.UIThread.InvokeAsync(async()=>{var c=top()?.Clipboard;return c is null?null:await c.GetTextAsync();});public Task SetTextAsync(string text)=>Dispatcher.UIThread.InvokeAsync(async()=>{var c=top()?.Clipboard;if(c is not null)await c.SetTextAsync(text);});}
