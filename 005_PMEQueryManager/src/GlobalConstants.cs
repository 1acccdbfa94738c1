/*
 * Holds one shared date constant, set to the latest value a DateTime can represent.
 */
using System;

internal static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
