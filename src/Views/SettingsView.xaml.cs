/*
 * Lets the user lay out an invoice template by moving blocks on a canvas, and keeps the view
 * model's block positions in step. Dragging a placed block is tracked by four fields: the button
 * press records the start point and captures the mouse, each move applies the pointer's offset
 * within the canvas bounds, and release ends the drag. A separate path drags a string id from a
 * palette onto the canvas. On drop, that id selects an estimated block size for bounds checking,
 * then turns the block on and sets its position in the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RoomPilot.ViewModels;

namespace RoomPilot.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// The block being dragged, set on button press and cleared on release; MouseMove treats
        /// non-null as "drag active".
        /// </summary>
        private FrameworkElement? _draggedInvoiceBlock;
        /// <summary>
        /// Pointer position in canvas coordinates at press time; every move is measured from here,
        /// not from the previous move, so rounding never accumulates.
        /// </summary>
        private Point _invoiceDragStart;
        /// <summary>
        /// The block's canvas offset at press time, the base that the pointer offset is added to.
        /// </summary>
        private double _invoiceBlockLeft;
        private double _invoiceBlockTop;

        public SettingsView()
        {
            InitializeComponent();
        }

        private void InvoiceBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement block)
                return;

            _draggedInvoiceBlock = block;
            _invoiceDragStart = e.GetPosition(InvoiceTemplateCanvas);
            _invoiceBlockLeft = Canvas.GetLeft(block);
            _invoiceBlockTop = Canvas.GetTop(block);

            // Canvas.GetLeft/GetTop return NaN when no position was ever set; without this default
            // every computed position would be NaN.
            if (double.IsNaN(_invoiceBlockLeft))
                _invoiceBlockLeft = 0d;
            if (double.IsNaN(_invoiceBlockTop))
                _invoiceBlockTop = 0d;

            // Capture keeps move and up events coming to this block even if a fast pointer leaves
            // it; Handled stops parents from reacting to the press.
            block.CaptureMouse();
            e.Handled = true;
        }

        private void InvoiceBlock_MouseMove(object sender, MouseEventArgs e)
        {
            // Both checks are needed: a missed button-up leaves the field set, but the released
            // button still stops the drag.
            if (_draggedInvoiceBlock is null || e.LeftButton != MouseButtonState.Pressed)
                return;

            Point current = e.GetPosition(InvoiceTemplateCanvas);
            // Example: press at (100,50) with the block at (20,10), pointer now at (130,45), gives
            // newLeft 50 and newTop 5.
            double newLeft = _invoiceBlockLeft + (current.X - _invoiceDragStart.X);
            double newTop = _invoiceBlockTop + (current.Y - _invoiceDragStart.Y);

            // The limits keep the whole block inside the canvas; Math.Max(0, …) covers a block
            // larger than the canvas, since Math.Clamp throws when min exceeds max.
            double maxLeft = Math.Max(0, InvoiceTemplateCanvas.ActualWidth - _draggedInvoiceBlock.ActualWidth);
            double maxTop = Math.Max(0, InvoiceTemplateCanvas.ActualHeight - _draggedInvoiceBlock.ActualHeight);

            SetInvoiceBlockPosition(_draggedInvoiceBlock, Math.Clamp(newLeft, 0, maxLeft), Math.Clamp(newTop, 0, maxTop));
            e.Handled = true;
        }

        private void InvoiceBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a drag started on a block ends here, so other clicks are not marked handled.
            if (_draggedInvoiceBlock is not null)
            {
                _draggedInvoiceBlock.ReleaseMouseCapture();
                _draggedInvoiceBlock = null;
                e.Handled = true;
            }
        }

        private void InvoicePaletteItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            if (sender is not FrameworkElement source)
                return;

            // The Tag must hold a non-blank string id; it becomes the drag payload that the canvas
            // drop reads back.
            if (source.Tag is not string blockId || string.IsNullOrWhiteSpace(blockId))
                return;

            // DoDragDrop runs until the drop finishes or is cancelled.
            DragDrop.DoDragDrop(source, blockId, DragDropEffects.Move);
        }

        private void InvoiceTemplateCanvas_DragOver(object sender, DragEventArgs e)
        {
            // Only string payloads are accepted; anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.StringFormat)
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void InvoiceTemplateCanvas_Drop(object sender, DragEventArgs e)
        {
            // A drop needs the view model because placement is stored there, not on canvas
            // elements.
            if (DataContext is not SettingsViewModel viewModel)
                return;
            if (e.Data.GetData(DataFormats.StringFormat) is not string blockId)
                return;

            // The drop point becomes the block's top-left corner, not its centre.
            Point dropPoint = e.GetPosition(InvoiceTemplateCanvas);
            PlaceInvoiceBlock(viewModel, blockId, dropPoint.X, dropPoint.Y);
            e.Handled = true;
        }

        /// <summary>
        /// Sizes here are fixed estimates used only for clamping. Items and footer follow
        /// view-model widths but are never narrower than 220, and any other id, the custom ones
        /// included, gets the default size.
        /// </summary>
        private void PlaceInvoiceBlock(SettingsViewModel viewModel, string blockId, double left, double top)
        {
            (double width, double height) = blockId switch
            {
                "logo" => (190d, 82d),
                "sender" => (310d, 52d),
                "recipient" => (330d, 105d),
                "meta" => (220d, 125d),
                "items" => (Math.Max(220d, viewModel.InvoicePreviewEffectiveItemsWidth), 260d),
                "totals" => (240d, 110d),
                "footer" => (Math.Max(220d, viewModel.InvoicePreviewContentWidth), 46d),
                _ => (Math.Max(220d, viewModel.InvoicePreviewContentWidth), 70d)
            };

            // Example: canvas 600 wide, logo 190 wide, drop at X 500.4 gives a limit of 410, so
            // left becomes 410.
            left = Math.Round(Math.Clamp(left, 0, Math.Max(0, InvoiceTemplateCanvas.ActualWidth - width)));
            top = Math.Round(Math.Clamp(top, 0, Math.Max(0, InvoiceTemplateCanvas.ActualHeight - height)));

            // Each known id turns its block on and stores its position; an id with no case leaves
            // the view model unchanged.
            switch (blockId)
            {
                case "logo":
                    viewModel.InvoiceShowLogo = true;
                    viewModel.InvoiceLogoLeft = left;
                    viewModel.InvoiceLogoTop = top;
                    break;
                case "sender":
                    viewModel.InvoiceShowSender = true;
                    viewModel.InvoiceSenderLeft = left;
                    viewModel.InvoiceSenderTop = top;
                    break;
                case "recipient":
                    viewModel.InvoiceShowRecipient = true;
                    viewModel.InvoiceRecipientLeft = left;
                    viewModel.InvoiceRecipientTop = top;
                    break;
                case "meta":
                    viewModel.InvoiceShowMeta = true;
                    viewModel.InvoiceMetaLeft = left;
                    viewModel.InvoiceMetaTop = top;
                    break;
                case "items":
                    viewModel.InvoiceShowItems = true;
                    viewModel.InvoiceItemsLeft = left;
                    viewModel.InvoiceItemsTop = top;
                    break;
                case "totals":
                    viewModel.InvoiceShowTotals = true;
                    viewModel.InvoiceTotalsLeft = left;
                    viewModel.InvoiceTotalsTop = top;
                    break;
                case "custom":
                    viewModel.InvoiceShowCustom = true;
                    viewModel.InvoiceCustomLeft = left;
                    viewModel.InvoiceCustomTop = top;
                    break;
                case "custom2":
                    viewModel.InvoiceShowCustom2 = true;
                    viewModel.InvoiceCustom2Left = left;
                    viewModel.InvoiceCustom2Top = top;
                    break;
                case "custom3":
                    viewModel.InvoiceShowCustom3 = true;
                    viewModel.InvoiceCustom3Left = left;
                    viewModel.InvoiceCustom3Top = top;
                    break;
                case "footer":
                    viewModel.InvoiceShowFooter = true;
                    viewModel.InvoiceFooterLeft = left;
                    viewModel.InvoiceFooterTop = top;
                    break;
            }
        }

        /// <summary>
        /// Moves the element directly, then mirrors the position into the view model by element
        /// Name. Names must match these cases exactly; an unmatched name moves only on the canvas,
        /// as does every block when no view model is present.
        /// </summary>
        private void SetInvoiceBlockPosition(FrameworkElement block, double left, double top)
        {
            // Rounding gives whole-unit positions, as the drop path does, so both paths store
            // comparable values.
            left = Math.Round(left);
            top = Math.Round(top);

            Canvas.SetLeft(block, left);
            Canvas.SetTop(block, top);

            if (DataContext is not SettingsViewModel viewModel)
                return;

            switch (block.Name)
            {
                case "InvoiceLogoBlock":
                    viewModel.InvoiceLogoLeft = left;
                    viewModel.InvoiceLogoTop = top;
                    break;
                case "InvoiceSenderBlock":
                    viewModel.InvoiceSenderLeft = left;
                    viewModel.InvoiceSenderTop = top;
                    break;
                case "InvoiceRecipientBlock":
                    viewModel.InvoiceRecipientLeft = left;
                    viewModel.InvoiceRecipientTop = top;
                    break;
                case "InvoiceMetaBlock":
                    viewModel.InvoiceMetaLeft = left;
                    viewModel.InvoiceMetaTop = top;
                    break;
                case "InvoiceItemsBlock":
                    viewModel.InvoiceItemsLeft = left;
                    viewModel.InvoiceItemsTop = top;
                    break;
                case "InvoiceTotalsBlock":
                    viewModel.InvoiceTotalsLeft = left;
                    viewModel.InvoiceTotalsTop = top;
                    break;
                case "InvoiceCustomBlock":
                    viewModel.InvoiceCustomLeft = left;
                    viewModel.InvoiceCustomTop = top;
                    break;
                case "InvoiceCustom2Block":
                    viewModel.InvoiceCustom2Left = left;
                    viewModel.InvoiceCustom2Top = top;
                    break;
                case "InvoiceCustom3Block":
                    viewModel.InvoiceCustom3Left = left;
                    viewModel.InvoiceCustom3Top = top;
                    break;
                case "InvoiceFooterBlock":
                    viewModel.InvoiceFooterLeft = left;
                    viewModel.InvoiceFooterTop = top;
                    break;
            }
        }
    }
}
