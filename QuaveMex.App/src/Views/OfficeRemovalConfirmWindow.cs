/*
 * Provides the Office-removal dialogs and cleanup-result text. The confirmation window gets its
 * strings from localization and its content from a model, and reports the user's choice through
 * DialogResult. The selection window builds its layout in code, with one checkbox per plan step,
 * and exposes the checked product ids. CleanupHost holds replaceable callbacks with default
 * behaviour. CleanupFormat turns a cleanup outcome into a freed-size string and a per-category
 * breakdown, and Summary joins the two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using QuaveMex.App.Localization;
using QuaveMex.App.Services.OfficeCleanup;
using System.Windows.Media.Imaging;
using System.ComponentModel;

namespace QuaveMex.App.Views
{
    public partial class OfficeRemovalConfirmWindow : Window
    {
        public OfficeRemovalConfirmWindow()
        {
            InitializeComponent();
            // The chained assignment gives the window caption and the header text block the same
            // localized title.
            Title = TitleText.Text = LocalizationService.Get("Office_Confirm_Title");
            SubtitleText.Text = LocalizationService.Get("Office_Confirm_Subtitle");
            WarningText.Text = LocalizationService.Get("Office_Confirm_Warning");
            WarningTime.Text = LocalizationService.Get("Office_Confirm_Time");
            KeepText.Text = LocalizationService.Get("Office_Confirm_Keep");
            AfterText.Text = LocalizationService.Get("Office_Confirm_After");
            DetailsExpander.Header = LocalizationService.Get("Office_Confirm_Details");
            ConfirmButton.Content = LocalizationService.Get("R12_Office_212");
            CancelButton.Content = LocalizationService.Get("Ui_Cancel");
            // SourceInitialized runs before the window is first shown, so the size is clamped
            // before it ever appears at full size.
            SourceInitialized += (_, _) => FitToScreen();
            // On a modal dialog, these DialogResult values become the return value of ShowDialog:
            // true for confirm, false for cancel.
            ConfirmButton.Click += (_, _) => { DialogResult = true; Close(); };
            CancelButton.Click += (_, _) => { DialogResult = false; Close(); };
        }
        public void ApplyModel(OfficeRemovalConfirmModel model)
        {
            // The count is appended straight after the localized prefix, so any separator must
            // come from the resource string.
            CountText.Text = LocalizationService.Get("R12_Office_210") + model.Count;
            InstallList.ItemsSource = model.Installations;
            // ExtraProducts is read for its Length, so the model must supply a non-null string. An
            // empty string hides the line.
            ExtraText.Text = model.ExtraProducts; ExtraText.Visibility = model.ExtraProducts.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            DetailsList.ItemsSource = model.Details;
            // With no preserved entries the panel is collapsed, but its text is still assigned
            // below.
            PreservedPanel.Visibility = model.Preserved.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            PreservedText.Text = LocalizationService.Get("Office_Confirm_Preserved") + "\n" + string.Join("\n", model.Preserved);
            SetHeaderIcon();
        }
        /// <summary>
        /// ShowDialog blocks until the window closes, so the model has to be applied first.
        /// </summary>
        public bool? ShowDialog(OfficeRemovalConfirmModel model) { ApplyModel(model); return ShowDialog(); }
        void FitToScreen()
        {
            // The size can only shrink, to the work area less 40 pixels. It is never enlarged.
            Width = Math.Min(Width, SystemParameters.WorkArea.Width - 40);
            MaxHeight = Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 40);
        }
        void SetHeaderIcon()
        {
            // When the icon file is missing, the method returns early and the header image keeps
            // whatever source the markup gave it.
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", new OperationConfirmConfig().IconAssetPath);
            if (!File.Exists(path)) return;
            // OnLoad decodes the whole image at EndInit, so the file is not kept open after
            // loading.
            var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path); image.EndInit(); HeaderIconImage.Source = image;
        }
    }
    public sealed class OfficeSelectionWindow:Window
    {
        /// <summary>
        /// Each checkbox is paired with its product id, in the same order as the plan steps.
        /// </summary>
        readonly System.Collections.Generic.List<(System.Windows.Controls.CheckBox Box,string Id)>_choices=new System.Collections.Generic.List<(System.Windows.Controls.CheckBox Box, string Id)>();
        /// <summary>
        /// Recomputed on every read, this lists the ids of the checked boxes in step order.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string>SelectedIds=>_choices.Where(c=>c.Box.IsChecked==true).Select(c=>c.Id).ToArray();
        public OfficeSelectionWindow(OfficeAnalysis analysis)
        {
            Title=LocalizationService.Get("R12_Office_095");Width=Math.Min(720,SystemParameters.WorkArea.Width);Height=Math.Min(580,SystemParameters.WorkArea.Height);WindowStartupLocation=WindowStartupLocation.CenterOwner;
            var grid=new System.Windows.Controls.Grid{Margin=new Thickness(20)};grid.RowDefinitions.Add(new(){Height=System.Windows.GridLength.Auto});grid.RowDefinitions.Add(new());grid.RowDefinitions.Add(new(){Height=System.Windows.GridLength.Auto});
            grid.Children.Add(new System.Windows.Controls.TextBlock{Text=LocalizationService.Get("R12_Office_096"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14)});
            var stack=new System.Windows.Controls.StackPanel();var scroll=new System.Windows.Controls.ScrollViewer{Content=stack,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled};System.Windows.Controls.Grid.SetRow(scroll,1);grid.Children.Add(scroll);
            // Each checkbox shows three lines: the name and architecture, the category from
            // Category, and the product kind.
            foreach(var s in analysis.Plan.Steps) { var p=s.Product;var box=new System.Windows.Controls.CheckBox{Content=new System.Windows.Controls.TextBlock{Text=$"{p.DisplayName} • {p.Architecture}\n{Category(s)}\n{p.ProductKind}",TextWrapping=TextWrapping.Wrap},Margin=new Thickness(0,8,0,8)};_choices.Add((box,p.Id));stack.Children.Add(box);}
            var buttons=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,14,0,0)};System.Windows.Controls.Grid.SetRow(buttons,2);
            // Continue starts disabled until something is ticked. Cancel has IsCancel set, so Esc
            // or a click closes the dialog without a true result.
            var next=new System.Windows.Controls.Button{Content=LocalizationService.Get("Ui_Continue"),Style=(System.Windows.Style)FindResource("BeePrimaryButton"),IsEnabled=false};var cancel=new System.Windows.Controls.Button{Content=LocalizationService.Get("Ui_Cancel"),Style=(System.Windows.Style)FindResource("BeeSecondaryButton"),Margin=new Thickness(8,0,0,0),IsCancel=true};
            // Both events recompute the Continue button's state, so unticking the last box
            // disables it again.
            foreach(var c in _choices){c.Box.Checked+=(_,_)=>next.IsEnabled=SelectedIds.Count>0;c.Box.Unchecked+=(_,_)=>next.IsEnabled=SelectedIds.Count>0;}
            next.Click+=(_,_)=>DialogResult=true;buttons.Children.Add(next);buttons.Children.Add(cancel);grid.Children.Add(buttons);Content=grid;
        }

        /// <summary>
        /// The checks run in order of precedence: a support component wins over strategy, strategy
        /// wins over a Broken health, and anything else gets the default label.
        /// </summary>
        public static string Category(OfficeRemovalStep s){
            if(s.Product.IsSupportComponent)return LocalizationService.Get("R12_Man_026");
            if(s.Strategy==OfficeRemovalStrategy.C2rManagedComponent)return LocalizationService.Get("R12_Office_097");
            if(s.Strategy==OfficeRemovalStrategy.Unsupported)return LocalizationService.Get("R12_Office_098");
            if(s.Product.Health==OfficeHealth.Broken)return LocalizationService.Get("R12_Office_099");
            return LocalizationService.Get("R12_Office_100");
        }
    }
    internal sealed class CleanupHost {
        /// <summary>
        /// Every callback except ExtendedSpec and OfferPro has a permissive or no-op default, so an
        /// init block only has to set the ones it needs.
        /// </summary>
        public Func<string, bool> TryBeginRun { get; init; } = _ => true;
        public Func<CleanupSpec>? ExtendedSpec { get; init; }
        public Action<CleanupSpec, Services.CleanOutcome> RunFinished { get; init; } = (_, _) => { };
        public Func<bool> IsRestartPending { get; init; } = () => false;
        public Action? OfferPro { get; init; }
        public Action WindowClosed { get; init; } = () => { };
        /// <summary>
        /// By default the message is shown as an information box with an OK button, owned by the
        /// given window.
        /// </summary>
        public Action<Window, string> ShowMessage { get; init; } = (owner, text) =>
            MessageBox.Show(owner, text, "LorvoLio Center", MessageBoxButton.OK, MessageBoxImage.Information);
        public Func<bool> ExtendedAllowed { get; init; } = () => true;
    }
    internal static class CleanupFormat
    {
        /// <summary>
        /// Below 1024 the size is shown in bytes. Otherwise the value is divided by 1024 while it
        /// is still at least 1024×1024, and then once more at the end. For example, 1536 stays at
        /// 1536 in the loop and becomes 1.5 KB. 5,242,880 becomes 5120 and MB, then 5 MB. TB is the
        /// last unit, so larger sizes keep growing in TB.
        /// </summary>
        public static string Bytes(long bytes)
        {
            Func<string, string> loc = LocalizationService.Get;
            if(bytes < 1024) return string.Format(System.Globalization.CultureInfo.CurrentUICulture, "{0} {1}", bytes, loc("Cl_Unit_B"));
            double value = bytes;
            string unit = "Cl_Unit_KB";
            foreach(var nextUnit in new[] { "Cl_Unit_MB", "Cl_Unit_GB", "Cl_Unit_TB" })
            {
                if(value < 1024 * 1024) break;
                value /= 1024.0; unit = nextUnit;
            }
            value /= 1024.0;
            return string.Format(System.Globalization.CultureInfo.CurrentUICulture, "{0:0.#} {1}", value, loc(unit));
        }
        /// <summary>
        /// A "≥ " prefix marks a lower bound when freeing was incomplete. An incomplete outcome
        /// with zero bytes shows "—".
        /// </summary>
        public static string Freed(Services.CleanOutcome o) => o.FreedComplete || o.FreedBytes != 0
            ? (o.FreedComplete ? "" : "≥ ") + Bytes(o.FreedBytes) : "—";
        public static string Breakdown(Services.CleanOutcome o)
        {
            // The breakdown is empty when everything was fully cleaned or when there are no
            // categories. Otherwise only counts above zero are listed, joined with " · ".
            if(o.AllFullyCleaned || o.Categories.Count == 0) return "";
            var parts = new System.Collections.Generic.List<string>();
            void add(int count,string key){if(count>0)parts.Add(LocalizationService.Format(key,count));}
            add(o.FullyCleanedCount,"Cl_Bd_cleaned");add(o.PartiallyCleanedCount,"Cl_Bd_partial");add(o.SkippedCount,"Cl_Bd_skipped");add(o.NothingToCleanCount,"Cl_Bd_nothing");add(o.FailedCount,"Cl_Bd_failed");add(o.UnknownCount,"Cl_Bd_unknown");
            return LocalizationService.Format("Cl_Bd_Line", o.Categories.Count, string.Join(" · ", parts));
        }
        public static string Summary(Services.CleanOutcome o)
        {
            var b = Breakdown(o);
            // A space and the breakdown are added only when the breakdown is non-empty.
            return LocalizationService.Format("Cl_Freed_Line", Freed(o)) + (b.Length == 0 ? "" : " " + b);
        }
    }
}
