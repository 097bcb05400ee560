/*
 * Rewrites a configuration JSON so deviceSettings.audioPrompt.voicePromptLanguage holds an integer
 * LCID instead of a language name. The input is returned unchanged when the token is missing, is
 * not a property value, or already parses as an integer.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Linq;

namespace SetupTool.Updates
{
    /// <summary>
    /// This mechanism ensures that the config for devices supporting API version 2.0 is still deliverable for devices supporting API version 1.0
    /// </summary>
    internal static class UpdatesAdapter
    {
        public static string ReplaceVoicePromptLanguageStringToInt(string json)
        {
            JObject jsonObj = JObject.Parse(json);
            
            JToken vplRootToken = jsonObj.SelectToken("deviceSettings.audioPrompt.voicePromptLanguage");

            if (vplRootToken == null)
            {
                return json;
            }
            
            if (!(vplRootToken.Parent is JProperty))
            {
                return json;
            }

            string vplString = vplRootToken.ToString();

            if (Int32.TryParse(vplString, out var vplInteger))
            {
                return json;
            }

            // Matches a culture's English name exactly, e.g. "English (United States)" gives LCID
            // 1033; with no match vplInteger keeps the 0 left by the failed TryParse, and 0 is
            // written.
            CultureInfo language = CultureInfo.GetCultures(CultureTypes.AllCultures)
                    .FirstOrDefault(r => r.EnglishName == vplString);

            if (language != null)
            {
                vplInteger = language.LCID;
            }
            
            (vplRootToken.Parent as JProperty).Value = vplInteger;

            // The rewritten document is re-serialized indented, so its formatting can differ from
            // the input.
            return JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
        }
    }
}
