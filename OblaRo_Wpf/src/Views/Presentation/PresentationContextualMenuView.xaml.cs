using System;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.ViewModels.Presentation;
using OblaRo.Windows.Views;

namespace OblaRo.Views.Presentation {
  /// <summary>
  /// Right-click menu of a canvas, bound to IPresentationContextualMenuViewModel.
  /// </summary>
  public partial class PresentationContextualMenuView: ContextualMenuViewBase<IPresentationContextualMenuViewModel> {

    public PresentationContextualMenuView(): base() {

      this.InitializeComponent();
    }

    PresentationContextualMenuViewModel? Menu => this.ViewModel as PresentationContextualMenuViewModel;

    void HandleBlendModeClick(object sender, RoutedEventArgs e) => this.Menu?.SetBlendMode((BlendMode)((MenuItem)sender).Tag);
    void HandleAddEffectClick(object sender, RoutedEventArgs e) {

      if (this.Menu is not { } menu)
        return;
      // Blur takes the blur tool's radius and Overlay the menu's colour; made bare, neither draws anything.
      var type = (Type)((MenuItem)sender).Tag;
      menu.AddEffect(type == typeof(BlurEffect) ? new BlurEffect(menu.Target.CanvasContext.Settings.ToolSettings.BlurSettings.BlurRadius)
        : type == typeof(OverlayEffect) ? new OverlayEffect(menu.ActiveColor)
        : (Effect)Activator.CreateInstance(type));
    }
    void HandleClearEffectsClick(object sender, RoutedEventArgs e) => this.Menu?.ClearEffects();
  }
}
