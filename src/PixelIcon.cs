/*
 * Turns a numbered built-in icon into a 32 by 32 grid of colours for the game to paint. A caller
 * passes an icon number to Draw, which checks it against the stored table, decodes that entry's
 * text into bytes and reads the bytes four at a time into colours. No state changes between calls,
 * so calls may come in any order.
 */
using System;
using UnityEngine;

namespace FanDarkAbilities
{
    internal static partial class PixelIcon
    {
        /// <summary>
        /// Each entry is a base64 string, and its position in the array is its icon number. Draw
        /// bounds its index check by Data.Length, so adding an entry widens the accepted range by
        /// one.
        /// </summary>
        private static readonly string[] Data =
        {
            "H4sIAAAAAAAACtWWSw7EIAhAOZKnc1SOotGasaHD1/pp9yXhpdaHGTMPGvkTEbB8LJSPYCDUj/5BzMARAhMPLaSUcuolA4HqXfpLv4JKOoM4tcEFcbEwBF4YsyKohTrt+DP6MQCe0Mq72BMb/YiDfrPRTxXF0tBYHfsFYC7ynmw+FjLv0S7oN/toO+qNet6OnqOeuMIxTmccWiI6Mzy9iaNYMt63ktaQcSyNhdAW2GrYrFcdd25Y2eMFZ9Nba7xP+ay6rTVeqKMsK2JZrdXdj7jgMwYkrffS8+WJr8+QZ9+3u/dbwebObjsJw8rRCztsaZLat3o54tvexFqyHdASeoEAACFbJNz4Em1LR2mZY/NIP/pbgsjyCr/dP+eXnGDm6PieOjh7cW4P+EKOvx0B5w+YsQ3EuDATjh1w2YSxNgnBgHUgfhLG2iT4oKYJPpBpgjEznp/Tuq1RPxpUM/20OPSYPwACerRwQxYAAA==",
            "H4sIAAAAAAAACtWUSw7DIAxEOVKv2SMhkZKsCCz6OX/ZfUlikiqhn9+1Zwb8Px9LwZ8FMxH9KxjIdKB/ED1wgsDEQxNSSim1poFAeafe0qugJR1BnJpggriYGAIvjBkR1EKZdvwZ/RgBT2jkTeyJjX7EQb/Z6KfyYmloLI79ADAXeU82HwuZL2gn9Jt9tB31Rj1vR89RT1zhHKcjDikRnRme2sRRPBn3Whk9VIdiO9h+2GXDbN/rmXMDZ9NZa75P+aO6rRkv1FGWFdGs1uruR1zwGQMS1nvoidvAZ8iz79vd+61gc2e3nYRh5eiFHba0lNq2elnj296EWrId0BJ6gQAAIdsk3PgSbUu7aZlj80g/+luCy/IKv90/55ecYObo+J46OHtxbg/4Qo6/HQHnD5ixDcS4MBOOHXDZhLE2CcGAdSB+EsbaJPigpgk+kGmCMTOen9O6rVE/GlQz/bQ49Jg/AAJ6tHBDFgAA",
            "H4sIAAAAAAAACtWUSw7DIAxEOVKv2SMhkZKsCCz6OX/ZfUlikiqhn9+1Zwb8Px9LwZ8FMxH9KxjIdKB/ED1wgsDEQxNSSim1poFAeafe0qugJR1BnJpggriYGAIvjBkR1EKZdvwZ/RgBT2jkTeyJjX7EQb/Z6KfyYmloLI79ADAXeU82HwuZL2gn9Jt9tB31Rj1vR89RT1zhHKcjDikRnRme2sRRPBn3Whk9VIdiO9h+2GXDbN/rmXMDZ9NZa75P+aO6rRkv1FGWFdGs1uruR1zwGQMS1nvoidvAZ8iz79vd+61gc2e3nYRh5eiFHba0lNq2elnj296EWrId0BJ6gQAAIdsk3PgSbUu7aZlj80g/+luCy/IKv90/55ecYObo+J46OHtxbg/4Qo6/HQHnD5ixDcS4MBOOHXDZhLE2CcGAdSB+EsbaJPigpgk+kGmCMTOen9O6rVE/GlQz/bQ49Jg/AAJ6tHBDFgAA",
            "H4sIAAAAAAAACtWVy43FIAwDpZW287gDlEBzhAM7r/57Hfg83hDYxyq+8MySEOSHwkIEzgz+BxaKHIgLWjQvBgAABi4Qi9s8gD5f7+AWQJ+ft3EJoM+U+R/EmC6jf2mhQ3kGdQfsOVQF/dkFHPSMw/8o+7/p0FfFj6EZ/h/o8yhjAJQfAr0dwuJoCPLDYQECn4X0Lwb8KQY8AxCoECN/mWqyURfsUw/Mj1XglG+iQWOMydO4BmfyfpdT5K8lNt52+eTd7qR35UyR/ua0i9+ZWavbX3Fic1qctowwnFtOeHMGoV+mxNne9j82FdE2zhnZJghzmc1h9csZS8beBCP4+JfCir92zwUEKsTILxPA6QW8BEi9X3ev16H3+9XrG+r1PS/0/B0nY8swpzCedhzHox2VLgRoCQAAhWgDUmJ20I3uIC3voK92C06pBaekfKXSCH+88cAnebAwCh4AAA==",
            "H4sIAAAAAAAACtVVy3IDMQhc5Ut8dz5BkiXt6WQf+f9v6H14O5EnvdXYtmihoVnqpFMnqrQjpNaUpc6XyqNRt8tFpGx0dQo4bdSXOg1UqsMDZnRyKZPQxUCj5i1U03Lp5wbkoAKX6NBVpc6jiKmUwAxhUHUE1oA6hPsZmQdO51G169HoB0jVISMYbECgq7j/MmBCsJ/h2SAdwQjT7c2pCaMKeBiepyczQSjHsl0pOlMchoneUP2hFRcEnSHg+4wX74TEXlvlt6GXL8zdGbE+AqI9L9DDsSU/A64LMO/5i2wW44OQZsDagZEq0K5GXEUEsnis7SUiLVYAEf7dsXPQ/BEzlk6iEUaOkfHCA1k0ppWKp/H59nBMLaUasBI2gQAAIds0LPwQbUtD6a5h8ys/+iuiqPwKv9875pcdYeToSE8hEr04lwf8IUZfj4DrB8zYC2JcmBOufAi4RcLYmITgwDqQPwljbRJCUNOEEMhUwZgZz89p3dao7w3qmX5aHFrMbwABPVq4IQsAAA==",
            "H4sIAAAAAAAACtVUSw7EIAgtx9o5XI1uPIDO6O/8ZffIgMN01KTdzkPLAwGwHBTUWlAS0b/wIM2BOCBF82IokFLK0QWEqnfqLb0KWvwExKkNJoiLiUvgjTEjglqo047fox8D4AmtvIs9sdGPOOg3G/1UUSwNjdWxXwDmIu/J6mMj8x7tgn6zj7aj3qjn7eg56okrnOJ0xCElojPD05s4iiXjfStpDRnH0lhIbYGthtV61XHnhpU9XnA2vbXG+5TPqttao4U6yrIimtVa3f2ICz5jQMJ6Lz1fnvj6DHn2fbt7vxVs7uy2kzCsHL2ww5Ymqb2tlyO+7U2sJdsBLaEXCAAQsk3CkSfRtnSUljk2j/SjvyWILK/w2/1zfskJZo6O76mDsxfn9oAv5PjbEXD+gBnbQIwLM+HYAZdNGGuTEAxYB+InYaxNgg9qmuADmSYYM+P5Oa3bGvWjQTXTT4tDj/kDIKBHCzdkAQA",
            "H4sIAAAAAAAACtVUsRECMQic99h6Lt8qaLQcytpiuKM6JhCUmURIThBeIPBuDZ8zAvl3IpZMV4hIMl0hAsn0hAgk0x0ikEx/iEAy3SECyXSHCCTTIyKQTJ+IQDLdIgLJdI0IJNM1IpBMz4hAMv0iAsl0jQgk0z0ikEz/iEAy/SMCyXSOCCTTOyKQTPeIQDLdIwLJdJAIJNMFIpBMJ4lAMh0lAsl0lQgk01kikExniUAynSYCyXSaCCTTbSKQTMeJQDJdJwLJdJ4IJNN9IpBMJ4pAMh0oAsl0oggk01UikExniUAynSUCyXSWCCTTaSKQTKeJQDLdJgLJdJwIJNN1IpBM54lAMt0nAsl0ogjk8fhGq0bwsx4IAAA=",
            "H4sIAAAAAAAACtVUvQ3DIBB0BEmfESgpPIA/FKSwgjq8/navgeT8npQrc09wjzt4AO7NSWGMFLBoPthTowfPaL68EOOccy2CQeo9+01vgsYkgnBqgQniYuIk+GLMiKAX6rzjz+jHAHhCK+9iT2z0Iw76zUY/VRfLE2PZ9gPgIuhetngsFNjDI0nTU+6kd5q8qPFC1g6sUgF71ZAREZnh6U0cxZLh3kraQsa5NBEZL7BVsL1ed9y5YWWPF5xNb63xPuWz6rbWGFFHWVbEslqrux9xwWcMKFj39Ql3A18pz36fXwO3gs2d03YShpWjF3rY0iS1b/VyxLe9CbVkO6Al9AIB7zrLpokAAA==",
        };

        /// <summary>
        /// Builds the pixel array from a fresh decode of the chosen entry on every call, with
        /// nothing cached.
        /// </summary>
        public static Color[] Draw(int index, bool cursed)
        {
            // With the eight entries here, indices 0 to 7 pass, while -1 or 8 throw before any
            // decoding is done.
            if (index < 0 || index >= Data.Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }

            // Text that is not valid base64 makes this call throw a FormatException.
            byte[] raw = Convert.FromBase64String(Data[index]);
            // Holds 32 * 32 = 1024 colours, so the decoded data must hold at least 4096 bytes or
            // the loop's indexing throws.
            Color[] pixels = new Color[32 * 32];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Pixel i reads bytes 4i to 4i+3 as red, green, blue and alpha, so pixel 2 uses
                // bytes 8 to 11. Unity converts Color32 to Color by scaling each 0 to 255 byte
                // into 0 to 1, so 255 becomes 1.0.
                pixels[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
            }

            // The array is newly allocated on each call, so a caller may change it without
            // affecting later results.
            return pixels;
        }
    }
}
