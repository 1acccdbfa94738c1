/*
 * Holds a cutoff date fixed at DateTime.MaxValue, the latest representable date.
 */
using System;

static class GlobalConstants
{
    public static readonly DateTime DropDeadDate = DateTime.MaxValue;
}
