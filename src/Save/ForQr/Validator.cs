/*
 * Validates a QR scan save command. The QR text must be non-empty, and the publisher's additional
 * information must pass the publisher-specific required-information rules. A pending scan, when
 * given, needs a non-empty scan id and non-null properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using FluentValidation;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Scans.Save.Validation.RequiredAdditionalInformation;
using PublisherBackend.Scans.Contracts.Save.ForQr;
using PublisherBackend.Scans.Contracts.Save.Options;

namespace PublisherBackend.Scans.Save.ForQr;

/// <summary>
/// Валидатор параметров запроса скана
/// </summary>
public class Validator : AbstractValidator<Command>
{
	/// <summary>
	/// Создаёт экземпляр валидатора параметров запроса скана
	/// </summary>
	public Validator(IConfigHubClient configHub)
	{
		RuleFor(x => x.QrText).Cascade(CascadeMode.Stop).NotEmpty().WithMessage("missing");
		
		RuleFor(x => new Request(
				x.PublisherId,
				x.AdditionalInformation))
			.SetValidator(new Validation.RequiredAdditionalInformation.Validator(configHub));
		
		// A null PendingScan is allowed; the Must check runs only when one is present, so it never
		// dereferences null.
		When(x => x.PendingScan != null,
			() =>
			{
				RuleFor(x => x.PendingScan)
					.Must(x => x.ScanId != Guid.Empty &&
					           x.Properties != null);
			});
	}
}
