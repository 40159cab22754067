namespace UnityEngine.Purchasing.Security {
    public class AppleTangle
    {
        public AppleTangle()
        {
        }

        public static byte[] Data() {
        	// Returns null instead of calling the helper when IsPopulated is false, so callers of
        	// Data must be ready for a null array.
        	if (!IsPopulated) {
        		return null;
        	}
            return Obfuscator.DeObfuscate(data, order, key);
        }

        private static byte[] data = System.Convert.FromBase64String("64VjMoKIus2b9drDxpDY5sHd9dPvQ41DMsjExMDAxfWn9M71zMPGkIC72omulVOETAGxp87VRoRC9k9E2kBGQN5c+ILyN2xehUvpEXRV1x0FpvayMv/C6ZMuH8rkyx9/ttyKcFBbv8lhgk6eEdPy9g4ByogL0awUct54Vofh1+8CythziFmbpg2ORdK3pKaxrKag5baxpLGgqKCrsbbr9fXUw8aQwc/Wz4S1tamg5Yyrpuv05YaE9UfE5/XIw8zvQ41DMsjExMSpoOWMq6br9OP14cPGkMHO1tiEtfNciei9cihJXhk2sl43sxey9YoEv/VHxLP1y8PGkNjKxMQ6wcHGx8Tp5aagt7Gso6ympLGg5bWqqaymvKyjrKaksayqq+WEsLGtqressbz0sayjrKaksaDlp7zlpKu85bWkt7HKWPg27ozt3w07C3B8yxyb2RMO+MIpuPxGTpblFv0BdHpfis+uOu458Pf08fX285/SyPbw9ff1/Pf08fVO3EwbPI6pMMJu5/XHLd37PZXMFm5mtFeClpAEauqEdj0+JrUII2aJwcPWx5CW9Nb11MPGkMHP1s+EtbW6hG1dPBQPo1nhrtQVZn4h3u8G2rKy66S1tamg66aqqOqktbWpoKakSrZEpQPenszqV3c9gY01pf1b0DCnqaDltrGkq6Gkt6HlsaC3qLblpIwds1r20aBkslEM6MfGxMXEZkfEezG2XisXocoOvIrxHWf7PL06rg3Iw8zvQ41DMsjExMDAxcZHxMTFmZegqaykq6ag5aqr5bGtrLblpqC35aqj5bGtoOWxraCr5aS1tamspqQc87oEQpAcYlx894c+HRC0W7tkl6uh5aaqq6Gssayqq7blqqPlsLag9vOf9af0zvXMw8aQwcPWx5CW9NZ09Z0pn8H3Sa12StgboLY6opugeer1RAbDze7DxMDAwsfH9URz30R2tamg5Yagt7Gso6ympLGsqqvlhLBtGbvn8A/gEBzKE64RZ+Hm1DJkaUfExcPM70ONQzKmocDE9UQ39e/D+OOi5U/2rzLIRwobLmbqPJavnqGiSs1x5TIOaenlqrVz+sT1SXKGCs2b9UfE1MPGkNjlwUfEzfVHxMH14/Xhw8aQwc7W2IS1tamg5Yagt7HDxpDYy8HTwdHuFayCUbPMOzGuSLGtqressbz00/XRw8aQwcbWyIS1cP9oMcrLxVfOdOTT67EQ+cgep9PN7sPEwMDCx8TT262xsbW2/+rqsrzlpLa2sKigtuWkpqagtbGkq6ag2lQe24KVLsAom7xB6C7zZ5KJkCkM3LcwmMsQuppeN+DGf5BKiJjINEXR7hWsglGzzDsxrkjrhWMygoi64ScuFHK1GsqAJOIPNKi9KCJw0tK1qaDll6qqseWGhPXb0sj18/Xx96Hw5tCO0JzYdlEyM1lbCpV/BJ2VwMXGR8TKxfVHxM/HR8TExSFUbMzlpKuh5aagt7Gso6ympLGsqqvltfVHwX71R8ZmZcbHxMfHxMf1yMPMnGLAzLnShZPU27EWck7m/oJmEKrD9crDxpDY1sTEOsHA9cbExDr12NP10cPGkMHG1siEtbWpoOWXqqqxlW9PEB8hORXMwvJ1sLDk");
        /// <summary>
        /// Passed unchanged alongside data and key, so each value here must be what the helper
        /// expects for this particular payload.
        /// </summary>
        private static int[] order = new int[] { 31,1,25,49,57,18,59,46,9,13,49,48,28,44,48,39,22,51,46,22,24,25,51,36,55,42,27,50,47,38,41,58,43,44,50,37,57,54,50,56,42,44,49,44,46,57,54,49,56,51,54,53,59,55,56,57,58,59,58,59,60 };
        private static int key = 197;

        public static readonly bool IsPopulated = true;
    }
}
