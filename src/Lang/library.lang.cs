/*
 * Maps short language codes to .NET culture names, with Vietnamese as the fallback throughout.
 * GetCulture supplies "vie" when no code is given, and GetCultureCode turns a code such as "ens"
 * into "en-US".
 */
using System;

namespace Library.Core.Lang
{
    public class library_lang
    {
        public static string GetCultureCode(string strCulture)
        {
            string reVal = "vi-VN";
            try
            {
                if (!string.IsNullOrEmpty(strCulture))
                {
                    // The code is trimmed and lower-cased first, so " ENS " maps to "en-US"; a
                    // code not listed, such as "en", falls to "vi-VN".
                    switch (strCulture.Trim().ToLower())
                    {
                        case "ens":
                            reVal = "en-US";
                            break;
                        case "vie":
                            reVal = "vi-VN";
                            break;
                        case "ja":
                            reVal = "ja-JP";
                            break;
                        case "zh":
                            reVal = "zh-CN";
                            break;
                        default:
                            reVal = "vi-VN";
                            break;
                    }
                }
            }
            catch
            {
                reVal = "vi-VN";
            }
            return reVal;
        }
        public static string GetCulture(string strCulture)
        {
            try
            {
                if (string.IsNullOrEmpty(strCulture))
                {
                    return "vie";
                }
                else
                {
                    // Non-empty input is returned as is, without trimming or checking it against
                    // the known codes.
                    return strCulture;
                }
            }
            catch
            {
                return "vie";
            }
        }
    }
}
