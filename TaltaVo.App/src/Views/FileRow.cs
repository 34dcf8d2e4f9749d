/*
 * Holds one entry of a file listing and derives its size text, date text, glyph and icon brush
 * from its flags and the name's extension.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TaltaVo.Core;
using TaltaVo.Services;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
namespace TaltaVo.App.Views;
/// <summary>
/// Directories show no size, and a Modified left at DateTime.MinValue, the default, shows no date.
/// </summary>
public sealed class FileRow{public required string Name{get;init;}public required string FullPath{get;init;}public bool IsDir{get;init;}public bool IsDrive{get;init;}public bool IsError{get;init;}public long Size{get;init;}public DateTime Modified{get;init;}public string SizeText=>IsDir?"":SessionView.Human(Size);public string DateText=>Modified==DateTime.MinValue?"":Modified.ToString("yyyy-MM-dd HH:mm");
 /// <summary>
 /// The brushes are static, so every row of a category shares one instance.
 /// </summary>
 static readonly IBrush Folder=new SolidColorBrush(Color.Parse("#E0B44A")),Drive=new SolidColorBrush(Color.Parse("#19D3FF")),Doc=new SolidColorBrush(Color.Parse("#5E7290")),Pdf=new SolidColorBrush(Color.Parse("#FF5F7A")),Zip=new SolidColorBrush(Color.Parse("#A68BFF")),Img=new SolidColorBrush(Color.Parse("#2EE59D")),Exe=new SolidColorBrush(Color.Parse("#2F8BFF")),Err=new SolidColorBrush(Color.Parse("#FFB224"));
 /// <summary>
 /// Lower-cased so "A.PDF" matches ".pdf"; a name without an extension gives "" and falls to the
 /// default case.
 /// </summary>
 string Ext=>Path.GetExtension(Name).ToLowerInvariant();
 /// <summary>
 /// Error wins over drive, drive over directory, and only plain files reach the extension switch;
 /// this list must match IconBrush's.
 /// </summary>
 public string Glyph=> IsError?"⚠":IsDrive?"⛁":IsDir?"▰":Ext switch{".pdf"=>"▤",".zip"or".rar"or".msi"or".7z"or".gz"=>"▦",".png"or".jpg"or".gif"or".bmp"or".ico"or".jpeg"or".webp"=>"▧",".ps1"or".bat"or".exe"or".dll"or".cmd"=>"▣",_=>"▢"};
 public IBrush IconBrush=> IsError?Err:IsDrive?Drive:IsDir?Folder:Ext switch{".pdf"=>Pdf,".zip"or".rar"or".msi"or".7z"or".gz"=>Zip,".png"or".jpg"or".gif"or".bmp"or".ico"or".jpeg"or".webp"=>Img,".ps1"or".bat"or".exe"or".dll"or".cmd"=>Exe,_=>Doc};
}
