namespace CommonData.Goldminer
{
    /// <summary>
    /// Tests find the trade service process and update folder by these names.
    /// </summary>
    public static class CommonDefine
    {
        // 本程序的进程名
        public const string GOLDMINER = "welvefen";
        // 升级包ID，也是本地升级目录名
        public const string Package_ID = "Welvefen";
        // 交易服务程序名（不含扩展名）
        public const string TRADESERVERNAME = "tradeserver";
    }
}
