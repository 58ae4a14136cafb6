using System.ComponentModel;

namespace Norvetra;

/// <summary>商品采集表 / 店铺复制表的一行：商品资料的显示字段加一个勾选框。</summary>
public sealed class ProductRow : INotifyPropertyChanged
{
    private readonly Action<ProductRow>? selectionChanged;
    private bool isSelected;

    public ProductRow(Product product, Action<ProductRow>? selectionChanged = null)
    {
        Product = product;
        this.selectionChanged = selectionChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Product Product { get; }
    public string Name => Product.Name;
    public string Spec => Product.Spec;
    /// <summary>Store category; products without one are grouped under 未分类.</summary>
    public string TagName => string.IsNullOrWhiteSpace(Product.TagName) ? "未分类" : Product.TagName;
    public string CategoryName => Product.CategoryName;
    public string Price => Product.Price;
    public string Stock => Product.Stock;
    public string Status => Product.Status;
    public string PlatformId => Product.PlatformId;

    /// <summary>Setting a new value notifies the grid and then the owner's callback.</summary>
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value) return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            selectionChanged?.Invoke(this);
        }
    }
}

/// <summary>店铺复制页左侧的分类勾选项：勾上 / 取消一个分类就勾上 / 取消其下所有商品。</summary>
public sealed class CategoryNode : INotifyPropertyChanged
{
    private readonly Action<CategoryNode, bool> toggled;

    public CategoryNode(string name, List<ProductRow> rows, Action<CategoryNode, bool> toggled)
    {
        Name = name;
        Rows = rows;
        this.toggled = toggled;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public IReadOnlyList<ProductRow> Rows { get; }
    public string Display => $"{Name} ({Rows.Count})";

    /// <summary>
    /// True when every row is ticked, false when none is, null in between. Setting it from the
    /// check box hands the new value to the owner, which ticks the rows.
    /// </summary>
    public bool? IsChecked
    {
        get => Rows.Count > 0 && Rows.All(row => row.IsSelected) ? true : Rows.Any(row => row.IsSelected) ? null : false;
        set
        {
            toggled(this, value == true);
            Refresh();
        }
    }

    /// <summary>Re-reads the tick state from the rows after they were changed elsewhere.</summary>
    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
}
