/*
 * Defines a MediatR request for one page of scans: the inherited filter plus paging, sort and
 * visibility settings, with a compact text form built from those values.
 */
using Core.Antifraud.Models;
using Core.Contracts;
using Core.Extensions;
using MediatR;
using PublisherBackend.Model.Scans;
using System.Linq;
using System.Text;

namespace PublisherBackend.Scans.Get.GetScans;

public sealed partial record Query : GetScansFilter, IRequest<IPageableReadOnlyCollection<ScanPageItem>>, IPageableRequest
{
	/// <summary>
	/// Builds name-value segments separated by dots, e.g. "PublisherId7.Page0.PageCount100.";
	/// CustomerId is left out when null or empty.
	/// </summary>
	public override string ToString()
	{
		var stringBuilder = new StringBuilder();
		if (!string.IsNullOrEmpty(CustomerId))
			stringBuilder.Append($"{nameof(CustomerId)}{CustomerId}.");

		stringBuilder.Append($"{nameof(PublisherId)}{PublisherId}.{nameof(Page)}{Page}.{nameof(PageCount)}{PageCount}.");
		stringBuilder.Append($"{nameof(SortBy)}{SortBy}.{nameof(SortDirection)}{SortDirection}");

		if (AuxiliaryStatuses.NotEmpty())
		{
			stringBuilder.Append($".{nameof(AuxiliaryStatuses)}:");
			foreach (var status in AuxiliaryStatuses)
				stringBuilder.Append($"{status},");
			// Drops the trailing comma left by the loop, which has appended at least one status
			// here.
			stringBuilder.Remove(stringBuilder.Length - 1, 1);
		}

		if (Periods.NotEmpty())
		{
			stringBuilder.Append($".{nameof(Periods)}:");
			// Each period is written as From|To, joined by commas.
			stringBuilder.Append(string.Join(",", Periods.Select(x => $"{x.From}|{x.To}").ToList()));
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Paging limits are visible only through IPageableRequest; the PageCount default equals the
	/// maximum of 100.
	/// </summary>
	uint IPageableRequest.MinPageCount => 10;
	uint IPageableRequest.MaxPageCount => 100;
	uint IPageableRequest.DefaultPageCount => 100;

	public uint Page { get; set; } = 0;
	public uint PageCount { get; set; } = 100;

	public Sort SortBy { get; set; } = default;
	public SortDirectionType SortDirection { get; set; } = SortDirectionType.Desc;

	public VisibilityModifierType VisibilityModifier { get; set; }
}
