/*
 * Provides a static DateTime field initialised to DateTime.MinValue.
 */
using System;

internal class GlobalObjects
{
    public GlobalObjects()
    {
    }

    public static DateTime NullDateTime = DateTime.MinValue;
}
