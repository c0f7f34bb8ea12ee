/*
 * Notifies an external operations API that a new scan was received and merges any extra properties
 * it returns into the caller's additional properties. It first reads the publisher's events from
 * the config hub, and only publishers subscribed to the new-scan event get the HTTP call. Other
 * publishers get their properties back untouched. The call posts a JSON operation through a client
 * built from the same config hub. A non-success status or a non-blank error message in the reply
 * becomes an exception, and every failure is rewrapped in one exception naming the publisher and
 * customer.
 */
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Core.Extensions;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Scenarios.Events;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PublisherBackend.Scans.Save.ForQr.SendNewScanReceivedOperation;

/// <summary>
/// Обработчик команды <see cref="Command"/>
/// </summary>
public sealed class CommandHandler : IRequestHandler<Command, ResultElement>
{
    private IConfigHubClient _configHub;
    private IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// This is both the event the publisher must be subscribed to and the Type sent in the
    /// operation body.
    /// </summary>
    private const string NewScanReceivedOperationType = "BrandLink.NewScanReceived";

    /// <summary>
    /// Создает экземпляр <see cref="CommandHandler"/>
    /// </summary>
    /// <param name="configHub">Клиент для получения конфигурации</param>
    /// <param name="httpClientFactory">Фабрика для создания HTTP клиентов</param>
    public CommandHandler(IConfigHubClient configHub, IHttpClientFactory httpClientFactory)
    {
        _configHub = configHub;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Обработка команды
    /// </summary>
    /// <param name="request">Запрос <see cref="Command"/></param>
    /// <param name="ct">Токен отмены</param>
    public async Task<ResultElement> Handle(Command request, CancellationToken ct)
    {
        try
        {
            var publisherEvents = await _configHub.GetPublisherEvents(request.PublisherId);
            // Without the new-scan event the call is skipped, and the incoming properties are
            // returned as they are, possibly null.
            if (publisherEvents.Events.Empty() || !publisherEvents.Events.Contains(NewScanReceivedOperationType))
            {
                return new ResultElement(request.AdditionalProperties);
            }

            // A fresh Guid in "N" format (hex, no dashes) identifies each operation, and
            // Definition carries the publisher, customer and pre-scan ids as the payload.
            var operation = new Operation
            {
                Id = Guid.NewGuid().ToString("N"),
                Type = NewScanReceivedOperationType,
                PublisherId = request.PublisherId,
                CustomerId = request.CustomerId,
                Definition = JObject.FromObject(new
                {
                    request.PublisherId,
                    request.CustomerId,
                    request.PreScanId
                })
            };
            
            var content = new StringContent(
                JsonConvert.SerializeObject(operation),
                Encoding.UTF8,
                "application/json");

            var client = await _httpClientFactory.CreateOperationHttpClient(_configHub, request.PublisherId);
            var response = await client.PostAsync("/v4/operations", content);
            if (!response.IsSuccessStatusCode)
                throw new OperationNotExecutedException(
                    $"Operation '{NewScanReceivedOperationType}' for publisher '{request.PublisherId}', customer '{request.CustomerId}' executed with " +
                    $"not success status code '{response.StatusCode}'. Operation body: {JsonConvert.SerializeObject(operation)}.");
                
            // An empty or "null" body deserializes to null, which the null-conditional checks
            // below treat as success with nothing to add.
            var operationResponse = JsonConvert.DeserializeObject<NewScanReceivedOperationResponse>(
                await response.Content.ReadAsStringAsync(ct));
            if (!string.IsNullOrWhiteSpace(operationResponse?.ErrorMessage))
                throw new OperationNotExecutedException(
                    $"Operation '{NewScanReceivedOperationType}' for publisher '{request.PublisherId}', customer '{request.CustomerId}' executed with " +
                    $"not success: '{operationResponse.ErrorMessage}'. Operation body: {JsonConvert.SerializeObject(operation)}.");

            // Received properties are copied first and returned ones second, so the operation's
            // value wins on a name clash; received {a:1,b:2} plus returned {b:3} gives {a:1,b:3}.
            var result = new JObject();
            if (request.AdditionalProperties != null)
                foreach (var receivedAdditionalProperty in request.AdditionalProperties.Properties())
                {
                    result[receivedAdditionalProperty.Name] = receivedAdditionalProperty.Value;
                }
            if (operationResponse?.AdditionalPropertiesToAdd != null)
                foreach (var operationAdditionalProperty in operationResponse.AdditionalPropertiesToAdd.Properties())
                {
                    result[operationAdditionalProperty.Name] = operationAdditionalProperty.Value;
                }
            return new ResultElement(result);
        }
        catch (Exception e)
        {
            // This also wraps the OperationNotExecutedException thrown above, so callers get a
            // plain Exception with the specific cause as InnerException.
            throw new Exception(
                $"Failed to get AdditionalProperties from external API for publisher '{request.PublisherId}', customer '{request.CustomerId}'.",
                e);
        }
    }
}
