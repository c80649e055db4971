/*
 * Turns an exception from activation into text for the user. License exceptions are matched by
 * their Code, and several codes share one message. Any other exception is split into HTTP request
 * failures and everything else.
 */
using System;
using System.Net.Http;
using EncodedStrings;

namespace App.Activation;

internal static class ErrorMessages
{
    public static string Describe(Exception exception)
    {
        if (exception is Ixsatia.Core.LicenseException licenseException)
        {
            var code = licenseException.Code;
            if (code == StringTable.GetString166())
            {
                return StringTable.GetString170();
            }

            if (code == StringTable.GetString160() || code == StringTable.GetString167())
            {
                return StringTable.GetString171();
            }

            if (code == StringTable.GetString161() || code == StringTable.GetString168())
            {
                return StringTable.GetString172();
            }

            if (code == StringTable.GetString169())
            {
                return StringTable.GetString173();
            }

            // Codes not matched above share one fallback message.
            return StringTable.GetString174();
        }

        return exception is HttpRequestException ? StringTable.GetString175() : StringTable.GetString176();
    }
}
