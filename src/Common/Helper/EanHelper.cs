namespace Common.Helper
{
    public static class EanHelper
    {
        /// <summary>
        /// The code followed by its EAN/GS1 check digit. The digits of the code are weighted 3, 1,
        /// 3, ... from the rightmost one, and the check digit brings the sum to a multiple of 10.
        /// </summary>
        public static string EanNum(string code)
        {
            int sum = 0;
            int weight = 3;
            for (int i = code.Length - 1; i >= 0; i--)
            {
                if (code[i] >= '0' && code[i] <= '9')
                {
                    sum += (code[i] - '0') * weight;
                    weight = weight == 3 ? 1 : 3;
                }
            }
            return code + ((10 - sum % 10) % 10);
        }
    }
}
