/*
 * Item view model that turns a product price tier into fixed display captions for its quantity
 * range and its price, computed once in the constructor.
 */
using OblaRo.Web.Contracts.V1.Catalog;

namespace OblaRo.ViewModels.Designations;

public class PriceTierViewModel : ItemViewModel<ProductPriceTierDto>
{
    #region Constructors

    public PriceTierViewModel(ProductPriceTierDto item, IViewModelContext ctx) : base(item, ctx)
    {
        QuantityCaption = GetQuantityCaption(item);
        PriceCaption = GetPriceCaption(item);
    }

    #endregion

    #region Methods

    private static string GetQuantityCaption(ProductPriceTierDto item)
    {
        var qtyMin = item.QtyMin.ToString("N0");
        // A zero minimum is shown as 1, so a tier of 0 up to 10 reads 1 – 10, and a tier of 50
        // with no maximum reads 50+.
        if (qtyMin == "0")
            qtyMin = "1";
        if (item.QtyMax.HasValue)
        {
            var qtyMax = (int)item.QtyMax.Value;
            qtyMin += $" – {qtyMax:N0}";
        }
        else
            qtyMin += "+";

        return qtyMin;
    }

    private static string GetPriceCaption(ProductPriceTierDto item)
    {
        var value = item.Amount;
        // The price keeps two decimals only when its fractional part is at least one cent: 12.50
        // gives $12.50, while 12.00 and 12.005 both give $12.
        var isTwoDecimals = (value - (int)value) >= new decimal(0.01);
        var priceString = isTwoDecimals ? value.ToString("N2") : value.ToString("N0");
        return "$" + priceString;
    }

    #endregion

    #region Properties

    public string QuantityCaption { get; }
    public string PriceCaption { get; }

    #endregion
}
