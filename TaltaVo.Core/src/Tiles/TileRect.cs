/*
 * Value type naming one grid tile and its pixel rectangle.
 */
namespace TaltaVo.Core.Tiles;

/// <summary>
/// Edge tiles have Width and Height clipped to the frame.
/// </summary>
public readonly record struct TileRect(int TileX, int TileY, int X, int Y, int Width, int Height);
