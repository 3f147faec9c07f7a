using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using MeldeNix.Core.Models;

namespace MeldeNix.App.Views;

/// <summary>
/// 題庫管理頁。
/// 包含左側科目樹、右側題目表格。
/// </summary>
public partial class TestBankView : UserControl
{
    /// <summary>
    /// 自訂過濾樹的狀態橫幅顯示控制。
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Any key press shows the category banner; the key is not inspected and the event is not
        // marked handled.
        if (DataContext is MeldeNix.App.ViewModels.TestBankViewModel vm)
        {
            vm.ShowCategoryBanner();
        }
        // Base handling still runs afterwards, so key routing continues as usual.
        base.OnKeyDown(e);
    }
}
