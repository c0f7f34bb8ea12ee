using FluentValidation;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Scans.Contracts.Save.Options;

namespace PublisherBackend.Scans.Save.Validation.RequiredAdditionalInformation;

public class Validator : AbstractValidator<Request>
	{
		private readonly Dictionary<string, string> _corruptedPropertiesLst;
		private List<Contracts.Save.Options.RequiredAdditionalInformation> _config;

		public Validator(IConfigHubClient configHub)
		{
			_corruptedPropertiesLst = new Dictionary<string, string>();

			// Stop cascade keeps the key check from running when the async rule has failed.
			RuleFor(x => x)
				.Cascade(CascadeMode.Stop)
				.MustAsync(async (x, ct) =>
				{
					_config = await configHub.GetValue<List<Contracts.Save.Options.RequiredAdditionalInformation>>("scanprocessing.requiredAdditionalInformation", x.PublisherId, false);
					// A publisher with no required entries passes even when AdditionalInformation
					// is null.
					return _config.Any() ? x.AdditionalInformation != null : true;
				})
				.WithMessage("AdditionalInformation missed")
				.Must(x =>
				{
					// Depends on _config set by the async rule just before, so the rules must run
					// in this order. Each run starts from an empty list of missing names.
					_corruptedPropertiesLst.Clear();
					foreach (var info in _config)
					{
						// Each missing name is added once per run; a repeated name in the config
						// would throw on Add.
						if (!x.AdditionalInformation.ContainsKey(info.Name))
							_corruptedPropertiesLst.Add(info.Name, "missed");
					}					
					return !_corruptedPropertiesLst.Any();
				})
				.WithMessage(x => $"Request has corrupted properties: '{string.Join(",", _corruptedPropertiesLst)}'.");
		}
	}
