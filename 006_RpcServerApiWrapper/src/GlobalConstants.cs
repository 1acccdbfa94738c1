/*
 * Holds one date constant, DropDeadDate, set to DateTime.MaxValue.
 */
using System;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
