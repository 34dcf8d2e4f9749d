using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using TaltaVo.Capture;

namespace TaltaVo.App.Controls;

/// <summary>
/// Draws the latest frame's Y plane and interleaved UV plane as two textures and converts
/// YUV to RGB in a Skia runtime shader, drawn through the Skia lease of the renderer.
/// Each plane is copied out under the source's lock once per draw.
/// When no Skia access, no shader or no GPU context is available, the surface logs the
/// reason, marks itself failed and hides itself.
/// </summary>
public sealed class GpuVideoSurface : Control
{
  public IYuvSource? Source { get; set; }

  /// <summary>
  /// false: stretch to the view. true: letterbox inside the frame's aspect.
  /// </summary>
  public bool Uniform { get; set; }

  /// <summary>True once a frame has actually been drawn.</summary>
  public bool Works { get; private set; }

  /// <summary>True after the surface gave up; it then hides itself.</summary>
  public bool Failed { get; private set; }

  /// <summary>Fires once, on the first frame actually drawn.</summary>
  public event Action? FirstFrameDrawn;

  // The same YUV-to-RGB shader in three spellings; the first one that compiles is used.
  private static readonly string[] Shaders = {
    // child shaders sampled with eval.
    @"uniform shader yT; uniform shader uT; uniform float sx; uniform float sy;
          half4 main(float2 p) {
            float2 q = float2(p.x * sx, p.y * sy);
            float y = yT.eval(q).r; half4 uv = uT.eval(q * 0.5);
            y = 1.164383 * (y - 0.0627451); float u = uv.r - 0.5; float v = uv.g - 0.5;
            return half4(half3(y + 1.596027 * v, y - 0.391762 * u - 0.812968 * v, y + 2.017232 * u), 1.0);
          }",
    // child shaders sampled with sample().
    @"uniform shader yT; uniform shader uT; uniform float sx; uniform float sy;
          half4 main(float2 p) {
            float2 q = float2(p.x * sx, p.y * sy);
            float y = sample(yT, q).r; half4 uv = sample(uT, q * 0.5);
            y = 1.164383 * (y - 0.0627451); float u = uv.r - 0.5; float v = uv.g - 0.5;
            return half4(half3(y + 1.596027 * v, y - 0.391762 * u - 0.812968 * v, y + 2.017232 * u), 1.0);
          }",
    // sample() with the older main signature writing an inout color.
    @"uniform shader yT; uniform shader uT; uniform float sx; uniform float sy;
          void main(float2 p, inout half4 color) {
            float2 q = float2(p.x * sx, p.y * sy);
            float y = sample(yT, q).r; half4 uv = sample(uT, q * 0.5);
            y = 1.164383 * (y - 0.0627451); float u = uv.r - 0.5; float v = uv.g - 0.5;
            color = half4(half3(y + 1.596027 * v, y - 0.391762 * u - 0.812968 * v, y + 2.017232 * u), 1.0);
          }"
  };
  /// <summary>
  /// The compiled effect is shared by every surface; _effectTried makes even a failed compile
  /// happen only once per process.
  /// </summary>
  private static SKRuntimeEffect? _effect;
  private static bool _effectTried;

  private sealed class VideoDrawOperation : ICustomDrawOperation
  {
    private readonly GpuVideoSurface _owner;
    public Rect Bounds { get; }
    public VideoDrawOperation(GpuVideoSurface owner, Rect bounds)
    {
      _owner = owner;
      Bounds = bounds;
    }

    public bool HitTest(Point p) => false;
    /// <summary>
    /// Always unequal, so the renderer never reuses an old operation and each frame draws fresh.
    /// </summary>
    public bool Equals(ICustomDrawOperation? other) => false;

    public void Render(ImmediateDrawingContext context) => _owner.DrawWith(context, Bounds);

    public void Dispose()
    {}
  }

  public override void Render(DrawingContext context)
  {
    // Once failed, the surface stops queuing draws for good; Failed is never reset.
    if (Source is null || Failed || Bounds.Width <= 0 || Bounds.Height <= 0)
      return;
    // Bounds are local, from the origin, because the custom operation draws in the control's own
    // coordinates.
    context.Custom(new VideoDrawOperation(this, new Rect(Bounds.Size)));
  }

  /// <summary>
  /// Runs on the render thread, so the UI state it changes is posted back to the UI thread.
  /// </summary>
  private void DrawWith(ImmediateDrawingContext ctx, Rect bounds)
  {
    var src = Source;
    if (src is null)
      return;
    try
    {
      var feature = ctx.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature))
          as ISkiaSharpApiLeaseFeature;
      if (feature is null)
      {
        Fail("no Skia drawing access");
        return;
      }
      var effect = Effect();
      if (effect is null)
      {
        Fail("shader refused");
        return;
      }

      SKImage? yImg, uvImg;
      int w, h;
      // Both planes are copied while holding the lock so Y and UV come from the same frame; the
      // copies stay valid after the lock is released.
      lock (src.Gate)
      {
        var f = src.Latest;
        // Only interleaved UV (NV12-style) frames can be drawn here; other frames are skipped
        // without failing.
        if (f is null || f.Width <= 0 || f.Height <= 0 || !f.Interleaved)
          return;
        w = f.Width;
        h = f.Height;
        // Chroma is half size rounded up; e.g. 1919x1081 gives 960x541.
        int cw = (w + 1) / 2, ch = (h + 1) / 2;
        yImg = SKImage.FromPixelCopy(new SKImageInfo(w, h, SKColorType.Gray8, SKAlphaType.Opaque),
            f.Y, f.YStride);
        uvImg = SKImage.FromPixelCopy(new SKImageInfo(cw, ch, SKColorType.Rg88, SKAlphaType.Opaque),
            f.U, f.UStride);
      }
      using (yImg)
      using (uvImg)
      {
        if (yImg is null || uvImg is null)
          return;
        double dw = bounds.Width, dh = bounds.Height;
        double ox = 0, oy = 0;
        if (Uniform)
        {
          // Letterbox: e.g. a 1920x1080 frame in an 800x600 view gives s = 0.4167, 800x450, oy =
          // 75.
          double s = Math.Min(bounds.Width / w, bounds.Height / h);
          dw = w * s;
          dh = h * s;
          ox = (bounds.Width - dw) / 2;
          oy = (bounds.Height - dh) / 2;
        }
        using var yTex = yImg.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        using var uvTex = uvImg.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        var uniforms = new SKRuntimeEffectUniforms(effect);
        // Maps destination pixels back to source pixels; the shader halves this again for the
        // chroma plane.
        uniforms["sx"] = (float)(w / dw);  // dest-pixel to source-pixel scale
        uniforms["sy"] = (float)(h / dh);
        var children = new SKRuntimeEffectChildren(effect);
        children["yT"] = yTex;
        children["uT"] = uvTex;
        using var shader = effect.ToShader(true, uniforms, children);
        using var paint = new SKPaint { Shader = shader, FilterQuality = SKFilterQuality.Low };
        using var lease = feature.Lease();
        // Without a GPU context the shader path is not used; the surface fails so the processor
        // path can take over.
        if (lease.GrContext is null)
        {
          Fail("software renderer");
          return;
        }
        var canvas = lease.SkCanvas;
        canvas.Save();
        canvas.Translate((float)ox, (float)oy);
        canvas.DrawRect(0, 0, (float)dw, (float)dh, paint);
        canvas.Restore();
      }
      // Works and the event are set only after a real draw, and the event is raised on the UI
      // thread.
      if (!Works)
      {
        Works = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => FirstFrameDrawn?.Invoke());
      }
    }
    catch (Exception ex)
    {
      Fail(ex.Message);
    }
  }

  /// <summary>
  /// Only the first reason is logged; later failures are ignored.
  /// </summary>
  private void Fail(string why)
  {
    if (Failed)
      return;
    Failed = true;
    // Logging must never throw out of the render path, so its errors are swallowed.
    try
    {
      TaltaVo.Services.FileLog.Write(
          $"GPU video drawing unavailable, using the processor: {why}");
    }
    catch
    {}
    Avalonia.Threading.Dispatcher.UIThread.Post(() => IsVisible = false);
  }

  private static SKRuntimeEffect? Effect()
  {
    if (_effectTried)
      return _effect;
    _effectTried = true;
    // Holds the last compile error, so the log names why the final spelling was refused.
    string error = "";
    foreach (var sksl in Shaders)
    {
      try
      {
        var e = SKRuntimeEffect.Create(sksl, out error);
        if (e is not null)
        {
          _effect = e;
          return e;
        }
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
    }
    try
    {
      TaltaVo.Services.FileLog.Write($"GPU video shader refused: {error}");
    }
    catch
    {}
    return null;
  }
}
