/*
 * Same shape as AppleTangle with its own payload, order table and key: Data returns null unless
 * IsPopulated, and otherwise returns the helper's result over these three fields.
 */
namespace UnityEngine.Purchasing.Security {
    public class GooglePlayTangle
    {
        public GooglePlayTangle()
        {
        }

        public static byte[] Data() {
        	if (!IsPopulated) {
        		return null;
        	}
            return Obfuscator.DeObfuscate(data, order, key);
        }

        private static byte[] data = System.Convert.FromBase64String("vfP6CDf2sEPfqHsw/YPRR2m7E6jzK1Dh1ncGZzV/RlVCifkRhrG+Bt064UcRdce6c5nuQYtBt3qk5vKgJZcUNyUYExw/k12T4hgUFBQQFRa8V5Isf9GMzYkXl+abuJBGQuO5EzuQSf9IWl54wP7uQPEnifDJTL9VhYp4nmbEyCl0A4I0UZ1NouUHiHdC2OLodvcHAYP0SPx4rech2WB5+5ady2mxJCYIIFSRaKx4yeQsgWbQliMfn9EXuh95frr2ypO2Qwiy+kSyTDHJBI0ngrGcGo0AvokG89s6m+OdHELI+dpT9fL2avlkDwzqihgZlxQaFSWXFB8XlxQUFbvjH+ldViUwjUR+RwRathdzW0sK2YehavX38ZVuBf26p9vpyhcWFBUU");
        /// <summary>
        /// Kept in step with data and key above, since changing one without the others alters what
        /// Data returns.
        /// </summary>
        private static int[] order = new int[] { 3,10,12,3,12,11,8,9,8,11,12,11,12,13,14 };
        private static int key = 21;

        public static readonly bool IsPopulated = true;
    }
}
