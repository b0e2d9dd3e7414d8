/*
 * Turns a serial number and product descriptors into a license request, sends it through
 * ILicenseClient, and deserializes the returned license JSON into a LicenseContainer.
 * RenewSafeAsync wraps renewal and turns any failure into a logged warning and null. AttachAsync
 * sends a hardware fingerprint and returns the server's attach status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SolvaRio.Licensing.AppServices.Client;

namespace SolvaRio.Licensing.AppServices {
	public class LicenseRenewClient : ILicenseRenewClient {
		private static readonly JsonSerializerOptions _deserializeOptions;
		static LicenseRenewClient() {
			// Web defaults read camelCase names case-insensitively, and the converter reads enums
			// written as names.
			_deserializeOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
			_deserializeOptions.Converters.Add(new JsonStringEnumConverter());
		}

		private readonly ILogger<LicenseRenewClient> _logger;
		private readonly ILicenseClient _client;

		public LicenseRenewClient(ILogger<LicenseRenewClient> logger, ILicenseClient client) {
			_logger = logger;
			_client = client;
		}
		
		public async Task<LicenseContainer> RenewAsync(Guid serialNumber, IReadOnlyCollection<ProductInstanceDescriptor> descriptors,
			LicenseClientOptions clientOptions = null, CancellationToken ct = default) {

			if (descriptors == null) {
				throw new ArgumentNullException(nameof(descriptors));
			}

			var data = new GetLicenseRequest {
				SerialNumber = serialNumber,
				Domain = descriptors.Select(a => a.Domain).Where(a => a != null).Distinct().SingleOrDefault(),
				Hardware = descriptors.Select(a => a.Hardware).Where(a => a != null).Distinct().ToList().NullIfEmpty(),
				Products = descriptors.Where(a => a.ProductCode != null).Select(a => new GetLicenseRequest.Product(a.ProductCode, a.ProductVersion?.ToString(), a.ProductIssueDate)).ToList()
			};

			var response = await _client.GetLicenseAsync(data, clientOptions, ct);
			// Runs before Data is read, so an error response never reaches deserialization.
			response.ThrowIfError();

			// The license arrives as a JSON string inside the response and is parsed on its own.
			return JsonSerializer.Deserialize<LicenseContainer>(response.Data.License, _deserializeOptions);
		}

		public async Task<LicenseContainer> RenewSafeAsync(Guid serialNumber, IReadOnlyCollection<ProductInstanceDescriptor> descriptors,
			LicenseClientOptions clientOptions = null, CancellationToken ct = default) {
			try {
				return await RenewAsync(serialNumber, descriptors, clientOptions, ct);
			} catch (Exception exc) {
				_logger.LogWarning(exc, "Error in RenewAsync");
				return null;
			}
		}

		public async Task<HardwareAttachStatus> AttachAsync(Guid serialNumber, HardwareInfo hardwareInfo, LicenseClientOptions clientOptions = null, CancellationToken ct = default) {
			if (hardwareInfo == null) {
				throw new ArgumentNullException(nameof(hardwareInfo));
			}

			var data = new AttachHardwareFingerprintRequest {
				SerialNumber = serialNumber,
				Hardware = hardwareInfo
			};

			var response = await _client.AttachAsync(data, clientOptions, ct);
			response.ThrowIfError();

			// The status is returned only after ThrowIfError has checked the response.
			return response.Data.Status;
		}
	}
}
