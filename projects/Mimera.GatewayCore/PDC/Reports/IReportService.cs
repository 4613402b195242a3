/*
 * Combines reports and notifications into one service with an information string.
 */
using System;
using Mimera.GatewayCore.Api.Gateway;

namespace Mimera.GatewayCore.PDC.Reports
{
    public interface IReportService : IReports, INotifications, IService, System.IDisposable
    {        
        string GetInformation { get; }
    }
}
