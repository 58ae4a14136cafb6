/*
 * Data holders for item-level promotions. DiscountItem and ExplosiveItem each describe one
 * promoted SKU with its time window, price rule and limits, and both use the same liveness test
 * and label format. DiscountItem can also reduce its rule fields to a comparable signature.
 * SkuCandidate is a positional record of a SKU's codes, name and price, and ItemActivityCopyReport
 * tallies the outcome of a batch copy.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Norvetra
{
    public sealed class DiscountItem
    {
        public string ItemActId { get; set; } = "";
        public string ActId { get; set; } = "";
        public string SkuCode { get; set; } = "";
        public string Upc { get; set; } = "";
        public string ItemName { get; set; } = "";
        public long SkuId { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int ActStatus { get; set; } = -1;
        public decimal OriginalPrice { get; set; }
        public decimal ActPrice { get; set; }
        public decimal Discount { get; set; }
        public int DayLimit { get; set; } = -1;
        public int OrderLimit { get; set; } = 1;
        public string Weeks { get; set; } = "1,2,3,4,5,6,7";
        public string Period { get; set; } = "00:00-23:59";
        public int SettingType { get; set; }
        public int ApplyCustomer { get; set; }
        public int AutoDelayDays { get; set; } = 30;

        /// <summary>
        /// The status test reduces to ActStatus &lt;= 2, so the -1 default passes. EndTime must
        /// also be strictly later than nowSeconds: EndTime 1000 is live at 999 but not at 1000.
        /// </summary>
        public bool IsLive(long nowSeconds) => (ActStatus <= 0 || ActStatus == 1 || ActStatus == 2)
                                               && EndTime > nowSeconds;

        /// <summary>
        /// SettingType 1 shows the fixed price with 元 and any other value shows the discount with
        /// 折; 9.50 prints as 9.5元 and 8 prints as 8折.
        /// </summary>
        public string RuleLabel => SettingType == 1 ? $"{ActPrice:0.##}元" : $"{Discount:0.##}折";

        /// <summary>
        /// Joins every rule field with | and formats decimals in the invariant culture, so equal
        /// rules give equal strings under any locale. The defaults give
        /// 0|0|0|-1|1|1,2,3,4,5,6,7|00:00-23:59|0|30. Ids, times and names are left out.
        /// </summary>
        public string RuleSignature()
            => $"{SettingType}|{ActPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
               $"|{Discount.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{DayLimit}|{OrderLimit}" +
               $"|{Weeks}|{Period}|{ApplyCustomer}|{AutoDelayDays}";
    }

    public sealed class ExplosiveItem
    {
        public long Id { get; set; }
        public long SkuId { get; set; }
        public string SkuName { get; set; } = "";
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public string WeeksTime { get; set; } = "1,2,3,4,5,6,7";
        public string Period { get; set; } = "00:00-23:59";
        public int DayLimit { get; set; } = -1;
        public int OrderLimit { get; set; } = 1;
        /// <summary>
        /// This defaults to 1, so a new ExplosiveItem labels itself by ActPrice, while a new
        /// DiscountItem defaults to 0 and labels itself by Discount.
        /// </summary>
        public int SettingType { get; set; } = 1;
        public int UserType { get; set; } = 2;
        public decimal ActPrice { get; set; }
        public decimal Discount { get; set; }
        public int ActStatus { get; set; } = -1;
        public decimal Price { get; set; }
        public decimal MtCharge { get; set; }
        public decimal PoiCharge { get; set; }
        public int? ChargeType { get; set; }

        public bool IsLive(long nowSeconds) => (ActStatus <= 0 || ActStatus == 1 || ActStatus == 2)
                                               && EndTime > nowSeconds;

        public string RuleLabel => SettingType == 1 ? $"{ActPrice:0.##}元" : $"{Discount:0.##}折";
    }

    public sealed record SkuCandidate(string SourceFoodCode, string Upc, string SkuName, long SkuId, decimal Price);

    /// <summary>一次商品活动批量复制的结果。</summary>
    public sealed class ItemActivityCopyReport
    {
        public List<string> Lines { get; } = new();
        public int Succeeded { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        /// <summary>
        /// Total is computed from the three counters on every read. Lines and Failures are filled
        /// separately, so their counts are not tied to Failed.
        /// </summary>
        public int Total => Succeeded + Skipped + Failed;
        /// <summary>失败项：活动与原因。</summary>
        public List<(string Activity, string Reason)> Failures { get; } = new();
    }
}
