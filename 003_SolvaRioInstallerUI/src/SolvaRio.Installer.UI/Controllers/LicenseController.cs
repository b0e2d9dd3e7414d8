/*
 * Manages the license list the installer shows. It reads stored licenses from ILicenseStorage,
 * parses each container and projects it into LicenseItemModel rows on the shared
 * ApplicationViewModel. Licenses enter either from a JSON file or from the renew client by serial
 * number, and can be renewed, removed or bound to this machine's hardware fingerprint. The public
 * methods that change storage then call ViewAsync, which rebuilds the whole list so the view
 * matches storage. Outcomes reach the UI as WeakReferenceMessenger messages (info popups, message
 * popups, wait-popup closing) or direct TogglePopupWindow.Hide calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using SolvaRio.Licensing;
using SolvaRio.Licensing.AppServices;
using SolvaRio.Licensing.AppServices.Client;
using SolvaRio.Licensing.Parser;
using SolvaRio.Installer.UI.Components;
using SolvaRio.Installer.UI.Models;
using SolvaRio.Installer.UI.Models.Messages;
using SolvaRio.Installer.UI.ViewModels;

namespace SolvaRio.Installer.UI.Controllers;

public class LicenseController : ILicenseController
{
    /// <summary>
    /// Single source of truth for licenses; every list refresh re-reads it instead of caching.
    /// </summary>
    private readonly ILicenseStorage _storage;
    private readonly HardwareInfo _hardwareInfo;
    /// <summary>
    /// Shared view model whose HardwareId and LicensesList this controller overwrites on each
    /// ViewAsync.
    /// </summary>
    private readonly ApplicationViewModel _applicationViewModel;
    private readonly ILicenseRenewClient _renewClient;

    public LicenseController(ILicenseStorage licenseStorage, HardwareInfo hardwareInfo, ApplicationViewModel applicationViewModel, ILicenseRenewClient renewClient)
    {
        _storage = licenseStorage;
        _hardwareInfo = hardwareInfo;
        _applicationViewModel = applicationViewModel;
        _renewClient = renewClient;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the list is cleared and refilled in storage
    /// order, so calling it twice gives the same rows, not duplicates.
    /// </summary>
    public Task ViewAsync(CancellationToken ct)
    {
        // The fingerprint bytes are shown as Base64, the same encoding used below to compare them
        // against a license's fingerprints.
        _applicationViewModel.HardwareId = Convert.ToBase64String(_hardwareInfo.Fingerprint);

        _applicationViewModel.LicensesList.Clear();

        var licenses = _storage.GetAll(null);

        foreach (var license in licenses)
        {
            // Items stored without a container still get a row, built from the storage item alone
            // in the else branch.
            if (license.Container != null)
            {
                var lc = LicenseParser.Parse(license.Container).Item1;

                var licenseHardwareIdExists = false;
                // Floating licenses skip the machine check, so their LicenseHardwareIdExists stays
                // false.
                if (license.Container.LicenseModel != "Floating")
                {
                    // Fingerprints are compared as Base64 strings, which gives value equality on
                    // the byte content rather than reference equality on arrays.
                    var fingerprints = lc.Key?.HardwareFingerprints?.Select(Convert.ToBase64String).ToList();
                    var localFingerprint = Convert.ToBase64String(_hardwareInfo.Fingerprint);

                    // When the key lists fingerprints, only a match counts; when it lists none, a
                    // non-null product list is taken as enough. Example: fingerprints null and
                    // Products empty but present gives true, while fingerprints [A] with local B
                    // gives false regardless of products.
                    if (fingerprints != null)
                    {
                        if (fingerprints.Any(f => f == localFingerprint))
                        {
                            licenseHardwareIdExists = true;
                        }
                    }
                    else
                    {
                        var products = lc.Key?.Products?.ToList();
                        if (products != null)
                        {
                            licenseHardwareIdExists = true;
                        }
                    }
                }
                
                _applicationViewModel.LicensesList.Add(new LicenseItemModel
                {
                    LicenseTitle = license.Container.LicenseeName,
                    LicenseSerialNumber = license.SerialNumber,
                    LicenseExpirationDate = lc.Key?.ExpirationDate,
                    LicenseInfo = license.Container.Info,
                    LicenseProducts = license.Container.LicenseeCode,
                    LicenseHardwareIdExists = licenseHardwareIdExists,
                    LicenseModel = license.Container.LicenseModel
                });
            }
            else
            {
                // Without a container there is no parsed key, so RenewedUtc stands in as the shown
                // expiration date.
                _applicationViewModel.LicensesList.Add(new LicenseItemModel
                {
                    LicenseSerialNumber = license.SerialNumber,
                    LicenseExpirationDate = license.RenewedUtc
                });
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks the license server to attach this machine to the given serial, then reports the status.
    /// Only Attached goes on to renew and refresh; Pending and Declined show a popup and leave
    /// storage untouched.
    /// </summary>
    public async Task AttachAsync(Guid serialNumber, CancellationToken ct)
    {
        try
        {
            var result = await _renewClient.AttachAsync(serialNumber, _hardwareInfo, null, ct);

            // The wait popup is hidden on both the success path and the catch path, before any
            // result popup is shown.
            TogglePopupWindow.Hide("WaitPopup");

            switch (result)
            {
                case HardwareAttachStatus.Attached:
                    WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                    {
                        MessageText = "The Hardware Fingerprint attached",
                        InfoPopupType = InfoPopupType.Success
                    });
                    // Renewing pulls a container that now includes this machine's fingerprint; the
                    // public overload also refreshes and sends its own wait-close and success
                    // messages before the extra ViewAsync below.
                    await RenewAsync(serialNumber, ct);
                    await ViewAsync(ct);
                    return;
                case HardwareAttachStatus.Pending:
                    WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                    {
                        MessageText = "The Hardware Fingerprint added with pending status",
                        InfoPopupType = InfoPopupType.Warning
                    });
                    return;
                case HardwareAttachStatus.Declined:
                    WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                    {
                        MessageText = "The License Server decline the Hardware Fingerprint",
                        InfoPopupType = InfoPopupType.Error
                    });
                    return;
            }
        } catch (Exception e)
        {
            TogglePopupWindow.Hide("WaitPopup");
            // Cancellation is reported with a fixed text; any other exception shows its own
            // message.
            if (e is TaskCanceledException)
            {
                WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                {
                    MessageText = "Operation canceled",
                    InfoPopupType = InfoPopupType.Error
                });
                return;
            }
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                MessageText = e.Message,
                InfoPopupType = InfoPopupType.Error
            });
        }
    }

    /// <summary>
    /// Imports a license container from a JSON file. It requires a serial number and rejects one
    /// already in storage, so each serial is stored at most once.
    /// </summary>
    public async Task AddAsync(FileInfo file, CancellationToken ct)
    {
        var json = File.ReadAllText(file.FullName);

        var container = JsonSerializer.Deserialize<LicenseContainer>(json);

        if (!container.SerialNumber.HasValue)
        {
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                InfoPopupType = InfoPopupType.Error,
                MessageText = "Serial Number is null or empty"
            });
            return;
        }
        
        // The duplicate check compares only serial numbers, so a different container under an
        // existing serial is refused rather than replacing it.
        var licenses = _storage.GetAll();

        if (licenses.Any(l => l.SerialNumber == container.SerialNumber))
        {
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                InfoPopupType = InfoPopupType.Error,
                MessageText = "License already exists"
            });
            return;
        }
        
        _storage.Add(null, container.SerialNumber.Value, container, null);

        WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
        {
            InfoPopupType = InfoPopupType.Success,
            MessageText = "License sucessfully added"
        });

        await ViewAsync(ct);
    }

    /// <summary>
    /// Fetches a fresh container for the serial from the server for this hardware and stores it.
    /// Every exit path sends CloseWaitPopupMessage, so the caller's wait popup is closed on failure
    /// too.
    /// </summary>
    public async Task AddAsync(Guid serialNumber, CancellationToken ct)
    {
        var container = new LicenseContainer();
        try
        {
            // The request carries a single product instance describing this machine's hardware.
            container = await _renewClient.RenewAsync(serialNumber,
                new List<ProductInstanceDescriptor> { new() { Hardware = _hardwareInfo } }, null, ct);
        }
        catch (Exception e)
        {
            if (e is TaskCanceledException)
            {
                WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
                WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                {
                    MessageText = "Operation canceled",
                    InfoPopupType = InfoPopupType.Error
                });
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
                WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                {
                    MessageText = e.Message,
                    InfoPopupType = InfoPopupType.Error
                });
            }

            return;
        }

        // A null container from the server is treated as a failure, and nothing is stored.
        if (container == null)
        {
            WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                InfoPopupType = InfoPopupType.Error,
                MessageText = "License adding failed"
            });
            return;
        }

        // The duplicate check runs after the server call, so an existing serial still costs one
        // request before being refused.
        var licenses = _storage.GetAll();

        var license = licenses.FirstOrDefault(l => l.SerialNumber == serialNumber);
        
        if (license != null)
        {
            WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                InfoPopupType = InfoPopupType.Error,
                MessageText = "License already exists"
            });
            return;
        }

        _storage.Add(null, serialNumber, container, null);

        var result = LicenseParser.Parse(container);
        var lic = result.Item1;

        // After storing, non-floating licenses that neither list this machine nor have a product
        // list trigger an offer to attach the hardware.
        if (container.LicenseModel != "Floating")
        {
            var hardwareFingerprints = lic.Key?.HardwareFingerprints?.Select(Convert.ToBase64String).ToList();
            var localFingerprint = Convert.ToBase64String(_hardwareInfo.Fingerprint);

            var localFingerprintExists = hardwareFingerprints?.Any(f => f == localFingerprint);
            // A null fingerprint list yields a null bool, which GetValueOrDefault treats as "not
            // found". Example: fingerprints null and Products null leads to the prompt.
            if (!localFingerprintExists.GetValueOrDefault())
            {
                var products = lic.Key?.Products?.ToList();
                if (products == null)
                {
                    // The prompt is queued alongside the success message sent below, so the user
                    // sees both; choosing the add button continues through AddHardwareIdMessage.
                    WeakReferenceMessenger.Default.Send(new ShowMessagePopupMessage()
                    {
                        Caption = "Add HardwareID",
                        MessageText = "Add HardwareID to license?",
                        MessagePopupButtons = AddHardwareIDButtons(serialNumber, ct)
                    });
                }
            }
        }

        await ViewAsync(ct);

        WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
        WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
        {
            InfoPopupType = InfoPopupType.Success,
            MessageText = "License sucessfully added"
        });
    }

    /// <summary>
    /// Removes by serial and refreshes. It does not check whether the serial was stored before
    /// reporting success.
    /// </summary>
    public async Task RemoveAsync(Guid serialNumber, CancellationToken ct)
    {
        _storage.Remove(null, serialNumber);

        await ViewAsync(ct);
        
        WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
        WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
        {
            InfoPopupType = InfoPopupType.Success,
            MessageText = "License sucessfully removed"
        });
    }

    /// <summary>
    /// Renews licenses one at a time, in storage order. A failure shows its popup inside the
    /// private overload and the loop continues with the next item. The list is refreshed once at
    /// the end.
    /// </summary>
    public async Task RenewAllAsync(CancellationToken ct)
    {
        var licenses = _storage.GetAll(null);
        foreach (var license in licenses) await RenewAsync(license, ct);

        await ViewAsync(ct);
    }

    /// <summary>
    /// An unknown serial returns without sending any message. On success it refreshes the list,
    /// closes the wait popup and reports success.
    /// </summary>
    public async Task RenewAsync(Guid serialNumber, CancellationToken ct)
    {
        var license = _storage.GetAll(null).FirstOrDefault(a => a.SerialNumber == serialNumber);

        if (license != null)
        {
            try
            {
                // A false result means the private overload has already shown the error, so only
                // the wait popup is closed here.
                if (!await RenewAsync(license, ct))
                {
                    WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
                    return;
                }
                
                await ViewAsync(ct);

                WeakReferenceMessenger.Default.Send(new CloseWaitPopupMessage());
                WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                {
                    InfoPopupType = InfoPopupType.Success,
                    MessageText = "License sucessfully renewed"
                });
            }
            catch (Exception e)
            {
                // Because the private overload catches its own exceptions, this handler only sees
                // failures from ViewAsync or from the messaging calls.
                if (e is TaskCanceledException)
                {
                    WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                    {
                        MessageText = "Operation canceled",
                        InfoPopupType = InfoPopupType.Error
                    });
                    return;
                }
                
                WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                {
                    MessageText = e.Message,
                    InfoPopupType = InfoPopupType.Error
                });
            }
        }
    }

    /// <summary>
    /// Requests a renewed container using the item's stored RenewOptions and replaces the stored
    /// one. It returns true on success; on any exception it shows a popup and returns false instead
    /// of throwing.
    /// </summary>
    private async Task<bool> RenewAsync(ILicenseStorageItem item, CancellationToken ct)
    {
        try
        {
            var container = await _renewClient.RenewAsync(item.SerialNumber,
                new List<ProductInstanceDescriptor> { new() { Hardware = _hardwareInfo } }, item.RenewOptions, ct);

            var d = LicenseParser.Parse(item.Container);

            // Storage is updated only after the server call succeeds, so a failed renewal keeps
            // the previous container.
            _storage.Update(null, item.SerialNumber, container);
            return true;
        }
        catch (Exception e)
        {
            if (e is TaskCanceledException)
            {
                WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
                {
                    MessageText = "Operation canceled",
                    InfoPopupType = InfoPopupType.Error
                });
                return false;
            }
            
            WeakReferenceMessenger.Default.Send(new ShowInfoPopupMessage
            {
                MessageText = e.Message,
                InfoPopupType = InfoPopupType.Error
            });
            return false;
        }
    }

    /// <summary>
    /// Builds the two buttons for the "Add HardwareID" prompt. The serial and token are captured in
    /// the add button's action so the later message targets the same license.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<MessagePopupControl.MessagePopupButton> AddHardwareIDButtons(Guid serialNumber, CancellationToken ct)
    {
        var buttons = new List<MessagePopupControl.MessagePopupButton>();
        
        
        buttons.Add(new MessagePopupControl.MessagePopupButton
        {
            ButtonText = "Add HardwareID",
            ButtonForegroundBrush = System.Windows.Media.Brushes.White,
            ButtonBackgroundBrush = System.Windows.Application.Current.TryFindResource("StateNegative") as System.Windows.Media.Brush,
            ButtonBorderBrush = System.Windows.Application.Current.TryFindResource("StateNegative") as System.Windows.Media.Brush,
            ButtonAction = () =>
            {
                TogglePopupWindow.Hide("MessagePopup");
                // Attaching is not done here; it is requested by message, so whichever recipient
                // handles AddHardwareIdMessage performs it with this serial and token.
                WeakReferenceMessenger.Default.Send(new AddHardwareIdMessage(){SerialNumber = serialNumber, CancellationToken = ct});
                return;
            }
        });
        
        buttons.Add(new MessagePopupControl.MessagePopupButton
        {
            ButtonText = "Cancel",
            ButtonForegroundBrush = System.Windows.Application.Current.TryFindResource("TextIconsBackgroundPrimary") as System.Windows.Media.Brush,
            ButtonBackgroundBrush = System.Windows.Application.Current.TryFindResource("LightControlsSolidPrimary") as System.Windows.Media.Brush,
            ButtonBorderBrush = System.Windows.Application.Current.TryFindResource("LightStrokesSecondary") as System.Windows.Media.Brush,
            ButtonAction = () =>
            {
                // Cancel only closes the prompt, and the license stays stored without this
                // machine's fingerprint.
                TogglePopupWindow.Hide("MessagePopup");
            }
        });

        // The buttons are wrapped in an ObservableCollection, which copies them in list order: add
        // first, then cancel.
        return new(buttons);
    }
}
