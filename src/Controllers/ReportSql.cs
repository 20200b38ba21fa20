namespace PosServer.Controllers
{
    /// <summary>
    /// The SQL of ReportController, over the tables items, shops and rates.
    /// </summary>
    public static class Constants
    {
        public const byte FORALL_BRANCHES = 0;
        public const int MAX_BRANCHES = 99;
        public const string PAR_BRANCH = "branch";
        public const string PAR_END = "end";
        public const string SQL_ITEMNAMES = "SELECT code, name FROM items";
        // Highest branch first: Stations sizes its array from the first row.
        public const string SQL_SHOPS = "SELECT code, branch FROM shops ORDER BY branch DESC";
        // Followed by the conditions, then SQL_PROMORATES.
        public const string SQL_ITEMRATES = "SELECT code, branch, effective, cost, rate FROM rates WHERE ";
        // Each item and branch from its latest rate back: ItemRates keeps the first row of a key.
        public const string SQL_PROMORATES = " ORDER BY code, branch, effective DESC";
    }

    public static class ItemForm
    {
        public const string CODE = "code";
        public const string NAM = "name";
    }

    public static class ShopForm
    {
        public const string CODE = "code";
        public const string BR = "branch";
    }

    public static class ItemRateForm
    {
        public const string COD = "code";
        public const string BR = "branch";
        public const string EFF = "effective";
        public const string COST = "cost";
        public const string RATE = "rate";
    }

    /// <summary>
    /// The columns and parameters of StockReportController.
    /// </summary>
    public static class C
    {
        public const string BOOK_ID = "book_id";
        public const string BOOK_NAME = "book_name";
        public const string CATEGORY_NAME = "category_name";
        public const string STATION_ID = "station_id";
        public const string STATION_BIND = "station_id = @station_id";
        public const string DATE_TIME_FROM = "date_time_from";
        public const string DATE_TIME = "date_time";
        public const string DATE_TIME_TO = "date_time_to";
        public const string LEDGER_EXPORT = "exported";
        public const string STOCK_ADDED = "stock_added";
        public const string QTY_ENTRY = "entry";
        public const string ZR9 = "zr9";
    }

    /// <summary>
    /// The SQL of StockReportController over the tables books and stock. A stock row of entry 0
    /// adds stock; entries 1 to 5 are the kinds of sale that the report's columns show.
    /// </summary>
    public static class BQ
    {
        public static class BACKOFFICE
        {
            public const string A213 = "SELECT book_id, category_name, book_name FROM books";
            // {0}: the station and export filters.
            public const string A215 = "SELECT book_id, SUM(qty) AS stock_added FROM stock WHERE entry = 0 AND date_time >= @date_time_from{0} GROUP BY book_id";
            // The exported sales from Start on, when Begin does not fall before Start.
            public const string A216 = "SELECT x.id FROM stock x WHERE x.exported AND x.date_time >= @date_time";
            // The exported sales of any date, when Begin falls before Start.
            public const string A217 = "SELECT x.id FROM stock x WHERE x.exported";
            // {0}: A216 or A217.
            public const string A218 = "s.id IN ({0})";
            // {0}: the station filter and A218.
            public const string A219 = "SELECT s.book_id, s.entry, SUM(s.qty) AS zr9 FROM stock s WHERE s.entry BETWEEN 1 AND 5 AND s.date_time < @date_time_to{0} GROUP BY s.book_id, s.entry";
        }
    }
}
