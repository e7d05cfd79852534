/*
 * Declares location option enums for placement rotation and map icon visibility.
 */
using System;

namespace Belriro.Common.Managers.Location;

internal enum Rotation
{
    Fixed,
    Random,
    Slope
}

internal enum ShowIcon
{
    Always,
    Never,
    Explored
}
