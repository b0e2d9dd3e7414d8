/*
 * Footer control for a single license that builds the license's action menu. The LicenseDetails
 * dependency property receives the license. AddDropdownMenuButtons uses it to choose which menu
 * items to offer. Each item's action sends messages through WeakReferenceMessenger, usually a wait
 * popup first and then a request carrying the license serial number. The action then closes the
 * dropdown popup. Removing a license takes two steps: the menu item only asks for a confirmation
 * popup, and the buttons built by RemoveLicenseButtons send the actual removal request.
 */
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Installer.UI.Components.DropDownButtonControl;
using SolvaRio.Installer.UI.Components.MessagePopupControl;
using SolvaRio.Installer.UI.Helpers;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SolvaRio.Installer.UI.Views
{
    /// <summary>
    /// Interaction logic for LicenseFooterView.xaml
    /// </summary>
    public partial class LicenseFooterView : UserControl
    {
        /// <summary>
        /// Registered with a null default, so LicenseDetails stays null until a parent binds or
        /// assigns it.
        /// </summary>
        public static readonly DependencyProperty LicenseDetailsProperty = DependencyProperty.Register(
            "LicenseDetails", typeof(LicenseItemModel), typeof(LicenseFooterView), new FrameworkPropertyMetadata(null));

        public LicenseFooterView()
        {
            InitializeComponent();
        }

        public LicenseItemModel LicenseDetails
        {
            get => (LicenseItemModel)GetValue(LicenseDetailsProperty);
            set => SetValue(LicenseDetailsProperty, value);
        }

        public System.Collections.ObjectModel.ObservableCollection<DropDownButtonItem> AddDropdownMenuButtons
        {
            get
            {
                // The "Add Hardware ID" entry is dropped when the license already has a hardware
                // ID or its model is exactly "Floating". For example, a Floating license without a
                // hardware ID gets two entries (Renew, Remove), while a non-floating license
                // without one gets three.
                List<DropDownButtonItem> buttons = LicenseDetails.LicenseHardwareIdExists || LicenseDetails.LicenseModel == "Floating" ? GetButtonsWithoutAddHardwareId() : GetButtonsWithAddHardwareId();

                // Each read builds a fresh collection from the LicenseDetails values at that
                // moment.
                return new (buttons);
            }
        }

        /// <summary>
        /// Builds three entries: Add Hardware ID, Renew License and Remove License.
        /// </summary>
        private List<DropDownButtonItem> GetButtonsWithAddHardwareId() 
        => new()
            {
                 new()
                 {
                    
                    // TryFindResource returns null for a missing key and the "as" cast yields null
                    // for a resource of another type, so icon and brush may end up null.
                    ItemText = "Add Hardware ID",
                    ItemGeometry = Application.Current.TryFindResource("GearIcon") as System.Windows.Media.Geometry,
                    ItemBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as System.Windows.Media.Brush,
                    ItemAction = new Action(() =>
                        {
                            // The wait popup message is sent before the request message, so the
                            // waiting state is requested before the request is handled.
                            WeakReferenceMessenger
                                .Default
                                .Send(new ShowWaitPopupMessage { Header = "Add Hardware ID..." });

                            // LicenseDetails is read inside the lambda, so the serial number is
                            // taken when the entry is clicked, not when the menu is built.
                            WeakReferenceMessenger
                                .Default
                                .Send(new AddHardwareIdMessage { SerialNumber = LicenseDetails.LicenseSerialNumber });

                            // Finds the dropdown's Popup by searching this control's visual
                            // children for the name "dropDownButtonList", then closes it.
                            Popup popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
                            popup.IsOpen = false;
                        })
                 },
                new()
                 {
                    ItemText = "Renew License",
                    ItemGeometry = Application.Current.TryFindResource("RefreshIcon") as System.Windows.Media.Geometry,
                    ItemBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as System.Windows.Media.Brush,
                    ItemAction = new Action(() =>
                        {
                            // Same sequence as the hardware ID entry: the wait popup first, then
                            // the renew request with the serial number read at click time.
                            WeakReferenceMessenger
                                .Default
                                .Send(new ShowWaitPopupMessage { Header = "Renew License..." });

                            WeakReferenceMessenger
                                .Default
                                .Send(new RenewLicenseMessage { SerialNumber = LicenseDetails.LicenseSerialNumber });

                            Popup popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
                            popup.IsOpen = false;
                        })
                 },
                 new()
                 {
                    ItemText = "Remove License",
                    ItemGeometry = Application.Current.TryFindResource("TrashIcon") as System.Windows.Media.Geometry,
                    ItemBrush = Application.Current.TryFindResource("StateNegative") as System.Windows.Media.Brush,
                    ItemAction = new Action(() =>
                        {
                            // This entry does not send a removal request; it only shows a
                            // confirmation popup whose buttons come from RemoveLicenseButtons.
                            WeakReferenceMessenger
                                .Default
                                .Send(new ShowMessagePopupMessage { Caption = "Remove License", MessageText = "Are you sure you want to remove license from this device?", MessagePopupButtons = RemoveLicenseButtons });

                            Popup popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
                            popup.IsOpen = false;
                        })
                 }
            };

        /// <summary>
        /// Builds the two-entry menu, Renew License and Remove License, whose actions match the
        /// entries of the same name above.
        /// </summary>
        private List<DropDownButtonItem> GetButtonsWithoutAddHardwareId()
        => new()
        {
             new()
             {
                ItemText = "Renew License",
                ItemGeometry = Application.Current.TryFindResource("RefreshIcon") as System.Windows.Media.Geometry,
                ItemBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as System.Windows.Media.Brush,
                ItemAction = new Action(() =>
                    {
                        // The wait popup is requested before the renew request is sent, as in the
                        // three-entry menu.
                        WeakReferenceMessenger
                            .Default
                            .Send(new ShowWaitPopupMessage { Header = "Renew License..." });

                        WeakReferenceMessenger
                            .Default
                            .Send(new RenewLicenseMessage { SerialNumber = LicenseDetails.LicenseSerialNumber });

                        Popup popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
                        popup.IsOpen = false;
                    })
             },
             new()
             {
                ItemText = "Remove License",
                ItemGeometry = Application.Current.TryFindResource("TrashIcon") as System.Windows.Media.Geometry,
                ItemBrush = Application.Current.TryFindResource("StateNegative") as System.Windows.Media.Brush,
                ItemAction = new Action(() =>
                    {
                        // Removal again goes through the confirmation popup rather than sending
                        // the request directly.
                        WeakReferenceMessenger
                            .Default
                            .Send(new ShowMessagePopupMessage { Caption = "Remove License", MessageText = "Are you sure you want to remove license from this device?", MessagePopupButtons = RemoveLicenseButtons });

                        Popup popup = UIHelper.FindVisualChild<Popup>(this, "dropDownButtonList");
                        popup.IsOpen = false;
                    })
             }
        };

        /// <summary>
        /// Buttons for the removal confirmation popup; a new collection with new actions is built
        /// on each read.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<MessagePopupButton> RemoveLicenseButtons
        {
            get 
            {
                List<MessagePopupButton> buttons = new()
                {
                    new()
                    {
                        ButtonText = "Remove",
                        ButtonForegroundBrush = System.Windows.Media.Brushes.White,
                        ButtonBackgroundBrush = Application.Current.TryFindResource("StateNegative") as System.Windows.Media.Brush,
                        ButtonBorderBrush = Application.Current.TryFindResource("StateNegative") as System.Windows.Media.Brush,
                        ButtonAction = new Action(() =>
                            {
                                // Hides the popup named "MessagePopup" first, then requests the
                                // wait popup.
                                TogglePopupWindow.Hide("MessagePopup", null);

                                WeakReferenceMessenger
                                    .Default
                                    .Send(new ShowWaitPopupMessage { Header = "Remove License..." });

                                // The confirming button is the only place in this file that sends
                                // RemoveLicenseMessage; Cancel just hides the popup.
                                WeakReferenceMessenger
                                    .Default
                                    .Send(new RemoveLicenseMessage { SerialNumber = LicenseDetails.LicenseSerialNumber });
                            })
                    },
                    new()
                    {
                        ButtonText = "Cancel",
                        ButtonForegroundBrush = Application.Current.TryFindResource("TextIconsBackgroundPrimary") as System.Windows.Media.Brush,
                        ButtonBackgroundBrush = Application.Current.TryFindResource("LightControlsSolidPrimary") as System.Windows.Media.Brush,
                        ButtonBorderBrush = Application.Current.TryFindResource("LightStrokesSecondary") as System.Windows.Media.Brush,
                        ButtonAction = new Action(() => TogglePopupWindow.Hide("MessagePopup", null))
                    }
                };

                return new (buttons);
            }
        }
    }
}
