/*
 * Extension methods that serialize any object to JSON with Json.NET and back. ToJSON returns null
 * for a null object, and FromJSON returns default(T) when parsing throws.
 */
using System;

using Newtonsoft.Json;

namespace DZQZ.SignBase
{
    public static class JsonNewtonsoftUtil
    {
        public static string ToJSON(this object o)
        {
            if (o == null)
            {
                return null;
            }
            return JsonConvert.SerializeObject(o);
        }
		

        public static T FromJSON<T>(this string input)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(input);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

    }
}
