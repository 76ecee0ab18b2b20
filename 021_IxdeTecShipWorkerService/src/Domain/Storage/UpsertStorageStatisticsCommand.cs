/*
 * Pairs a vessel id with mail store totals and folder sizes; its handler answers with a bool.
 */
using IxdeTec.Ship.Worker.Service.Entities.Mail;
using IxdeTec.Ship.Worker.Service.Entities.Storage;
using MediatR;

namespace IxdeTec.Ship.Worker.Service.Domain.Storage;

public record UpsertStorageStatisticsCommand(long VesselId, TotalMailStoreStatistics TotalMailStoreStatistics, FolderStorageSize FolderStorageSize) : IRequest<bool>;
