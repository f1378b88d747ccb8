/*
 * Immutable record holding one service's status text, accent color, start mode and path.
 */
using System.Drawing;

namespace Privedor.Guard.ControlCenter;

internal sealed record ServiceSnapshot(
    string ServiceName,
    string DisplayStatus,
    Color AccentColor,
    string StartMode,
    string PathName);
