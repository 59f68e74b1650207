/*
 * Defines products in three forms. ProductDTO is the record stored in the LiteDB "products"
 * collection, and Product is the in-memory form with a language-dependent Name. ProductWithPoints
 * bundles a product with its five point lists and its history header, sorting each list by group
 * order and then variable order when the bundle is built.
 */
using CoreLib.DataStorage;
using CoreLib.Wpf;
using System.Windows;

namespace ValmeTor.Models
{
    [CollectionDefinition("products")]
    internal class ProductDTO(string nameZHCN, string nameEN) : ILiteDbDto
    {
        /// <summary>LiteDB rebuilds stored records through this constructor.</summary>
        public ProductDTO() : this(string.Empty, string.Empty) { }

        /// <summary>
        /// BsonId(true) lets LiteDB generate the Guid on insert.
        /// </summary>
        [LiteDB.BsonId(true)]
        public Guid Id { get; set; }
        public string NameZHCH { get; set; } = nameZHCN;
        public string NameEN { get; set; } = nameEN;
        public Guid ReferenceId { get; set; }

        public object GetId() => Id;

        public void SetId(object Id) => throw new NotImplementedException();
    }

    internal class Product
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Reads NameZHCH for "zh-Hans" and NameEN for any other language, on every access.
        /// </summary>
        public string Name
        {
            get
            {
                if (Application.Current.GetCurrentLang() == "zh-Hans")
                {
                    return NameZHCH;
                }
                else
                {
                    return NameEN;
                }
            }
        }
        public Guid ReferenceId { get; set; }
        public string NameZHCH { get; set; } = string.Empty;
        public string NameEN { get; set; } = string.Empty;
    }

    internal class ProductWithPoints
    {
        public ProductWithPoints(Product Product, IEnumerable<GeneralCollectionPoint> points, IEnumerable<PlayloadCollectionPoint> playloadPoints, IEnumerable<ActionCollectionPoint> actionPoints, IEnumerable<GridCollectionPoint> gridPoints, IEnumerable<BatteryCollectionPoint> batteryPoints, HistoryHeader historyHeader)
        {
            this.Product = Product;
            // Each list is copied into a new List sorted on (GroupOrder, VarOrder): points with
            // orders (1,2), (0,5) and (1,1) come out as (0,5), (1,1), (1,2). OrderBy is stable, so
            // points with equal pairs keep their input order, and later changes to the source
            // sequence do not reach this list.
            this.Points = points.OrderBy(i => (i.GroupOrder, i.VarOrder), new PointOrderComparer()).ToList();
            this.PlayloadPoints = playloadPoints.OrderBy(i => (i.GroupOrder, i.VarOrder), new PointOrderComparer()).ToList();
            this.ActionPoints = actionPoints.OrderBy(i => (i.GroupOrder, i.VarOrder), new PointOrderComparer()).ToList();
            this.GridPoints = gridPoints.OrderBy(i => (i.GroupOrder, i.VarOrder), new PointOrderComparer()).ToList();
            this.BatteryPoints = batteryPoints.OrderBy(i => (i.GroupOrder, i.VarOrder), new PointOrderComparer()).ToList();
            this.HistoryHeader = historyHeader;
        }

        /// <summary>
        /// Compares GroupOrder first and falls back to VarOrder only when the groups are equal.
        /// </summary>
        class PointOrderComparer : IComparer<(double GroupOrder, double VarOrder)>
        {
            public int Compare((double GroupOrder, double VarOrder) x, (double GroupOrder, double VarOrder) y)
            {
                if (x.GroupOrder == y.GroupOrder)
                {
                    return x.VarOrder.CompareTo(y.VarOrder);
                }

                return x.GroupOrder.CompareTo(y.GroupOrder);
            }
        }

        public Product Product { get; set; }
        public IReadOnlyList<GeneralCollectionPoint> Points { get; set; }
        public IReadOnlyList<PlayloadCollectionPoint> PlayloadPoints { get; set; }
        public IReadOnlyList<ActionCollectionPoint> ActionPoints { get; set; }
        public IReadOnlyList<GridCollectionPoint> GridPoints { get; set; }
        public IReadOnlyList<BatteryCollectionPoint> BatteryPoints { get; set; }
        public HistoryHeader HistoryHeader { get; set; }
    }

    internal class ProductSettingDTO
    {
        public Guid Id { get; set; }
        public string NameZHCH { get; set; }
        public string NameEN { get; set; }

        public string Name { get; set; }
    }
}
