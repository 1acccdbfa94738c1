/*
 * Assembly-internal constant; DropDeadDate is DateTime.MaxValue, a date no clock reaches.
 */
using System;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
