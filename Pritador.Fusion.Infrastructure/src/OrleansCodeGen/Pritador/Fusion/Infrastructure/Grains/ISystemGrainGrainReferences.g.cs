#pragma warning disable 1591, 1573, 451, 1591

#region Suppress warnings for generated code

// ReSharper disable RedundantUsingDirective
// ReSharper disable RedundantNameQualifier
// ReSharper disable SuggestUseVarKeywordEvident
// ReSharper disable SuggestUseVarKeywordEvident
// ReSharper disable InvalidXmlDocComment
// ReSharper disable InconsistentNaming
#pragma warning disable CS8669
#pragma warning disable CS0612

// ReSharper disable ArrangeObjectCreationWhenTypeEvident
#endregion

namespace OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains
{
    using global::Pritador.Fusion.Infrastructure.Grains;
    using global::OrleansCodeGen.Orleans;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("OrleansCodeGen", "9.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class Proxy_ISystemGrain : global::Orleans.Runtime.GrainReference, global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain
    {
        private readonly global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.Backup.Copier_BackupRequest _copier0;
        private readonly global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.Backup.Copier_BackupResult _copier1;
        private readonly global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.System.Copier_ResetRequest _copier2;
        private readonly global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.System.Copier_MaintenanceRequest _copier3;
        private readonly global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.System.Copier_ScheduledMaintenanceConfiguration _copier4;
        private readonly global::Orleans.Serialization.Cloning.IDeepCopier<global::Pritador.Scheduling.Models.Schedule> _copier5;

        public Proxy_ISystemGrain(
            global::Orleans.Runtime.GrainReferenceShared arg0,
            global::Orleans.Runtime.IdSpan arg1) : base(
            arg0,
            arg1)
        {
            _copier0 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.Backup.Copier_BackupRequest>(
                this,
                CodecProvider);
            _copier1 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.Backup.Copier_BackupResult>(
                this,
                CodecProvider);
            _copier2 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.System.Copier_ResetRequest>(
                this,
                CodecProvider);
            _copier3 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.System.Copier_MaintenanceRequest>(
                this,
                CodecProvider);
            _copier4 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Domain.System.Copier_ScheduledMaintenanceConfiguration>(
                this,
                CodecProvider);
            _copier5 = global::Orleans.Serialization.GeneratedCodeHelpers.OrleansGeneratedCodeHelper.GetService<global::Orleans.Serialization.Cloning.IDeepCopier<global::Pritador.Scheduling.Models.Schedule>>(
                this,
                CodecProvider);
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.Schema.SchemaAssemblyContainer> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.GetSchemaAsync()
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_E3588708();
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.Schema.SchemaAssemblyContainer>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.Schema.SchemaAssemblyContainer> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.GetExportSchemaAsync(
            global::Orleans.Concurrency.Immutable<global::Pritador.Fusion.Infrastructure.Domain.Backup.BackupResult>
                arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_2AED92B9();
            request.arg0 = arg0;
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.Schema.SchemaAssemblyContainer>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.System.InstallResult> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.InstallAsync(
            global::Orleans.Concurrency.Immutable<global::Pritador.Fusion.Infrastructure.Domain.System.InstallConfiguration>
                arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_12E2E67E();
            request.arg0 = arg0;
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.System.InstallResult>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.System.Ping> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.PingAsync()
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_3DF24A92();
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.System.Ping>(request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.System.SystemInformation> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.GetSystemInformationAsync()
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_219597C2();
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.System.SystemInformation>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.RecordNodeSummaryAsync(
            global::Orleans.Concurrency.Immutable<global::Pritador.Fusion.Infrastructure.Domain.System.SystemInformation.Node>
                arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_59794AB0();
            request.arg0 = arg0;
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.AcknowledgeAdvisoryAsync(
            int arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_A2D02FF4();
            request.arg0 = arg0;
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.DispatchAdvisoryAsync(
            global::Orleans.Concurrency.Immutable<global::Pritador.Fusion.Infrastructure.Domain.System.Advisory>
                arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_F0954EC7();
            request.arg0 = arg0;
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.Backup.BackupResult> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.ExportAsync(
            global::Pritador.Fusion.Infrastructure.Domain.Backup.BackupRequest
                arg0,
            global::System.Threading.CancellationToken arg1)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_AC42E72D();
            using var _ = CopyContextPool.GetContext();
            request.arg0 = _copier0.DeepCopy(arg0, _);
            request.arg1 = arg1;
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.Backup.BackupResult>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.Backup.ImportResult> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.ImportAsync(
            global::Pritador.Fusion.Infrastructure.Domain.Backup.BackupResult
                arg0,
            global::Pritador.Fusion.Infrastructure.Domain.Backup.BackupRequest
                arg1,
            global::System.Threading.CancellationToken arg2)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_0925C67A();
            using var _ = CopyContextPool.GetContext();
            request.arg0 = _copier1.DeepCopy(arg0, _);
            request.arg1 = _copier0.DeepCopy(arg1, _);
            request.arg2 = arg2;
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.Backup.ImportResult>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.DeleteLogsAsync(
            global::System.Nullable<global::System.DateTime> arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_5C135076();
            request.arg0 = arg0;
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.ResetAsync(
            global::Pritador.Fusion.Infrastructure.Domain.System.ResetRequest
                arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_063DFF1D();
            using var _ = CopyContextPool.GetContext();
            request.arg0 = _copier2.DeepCopy(arg0, _);
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.CompactDatabaseAsync()
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_66467868();
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.System.MaintenanceHistory> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.RunMaintenanceAsync(
            global::Pritador.Fusion.Infrastructure.Domain.System.MaintenanceRequest
                arg0,
            global::System.Threading.CancellationToken arg1)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_FFB701B9();
            using var _ = CopyContextPool.GetContext();
            request.arg0 = _copier3.DeepCopy(arg0, _);
            request.arg1 = arg1;
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.System.MaintenanceHistory>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.InitializeAsync()
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_ABC572A5();
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.SaveMaintenanceConfigurationAsync(
            global::Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration
                arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_9E0BEAB1();
            using var _ = CopyContextPool.GetContext();
            request.arg0 = _copier4.DeepCopy(arg0, _);
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.EnableScheduledMaintenanceAsync(
            bool arg0)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_7E3383A9();
            request.arg0 = arg0;
            return InvokeAsync(request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.FetchMaintenanceConfigurationAsync()
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_E486B1B9();
            return InvokeAsync<global::Pritador.Fusion.Infrastructure.Domain.System.ScheduledMaintenanceConfiguration>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::System.Collections.Generic.ICollection<global::Pritador.Fusion.Infrastructure.Domain.System.MaintenanceHistory>> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.FetchMaintenanceScheduleHistoryAsync(
            global::System.Nullable<global::System.Guid>
                arg0,
            global::System.Nullable<int>
                arg1)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_7724DE87();
            request.arg0 = arg0;
            request.arg1 = arg1;
            return InvokeAsync<global::System.Collections.Generic.ICollection<global::Pritador.Fusion.Infrastructure.Domain.System.MaintenanceHistory>>(
                request).AsTask();
        }

        global::System.Threading.Tasks.Task<global::System.DateTime[]> global::Pritador.Fusion.Infrastructure.Grains.ISystemGrain.FetchNextScheduleExecutionsAsync(
            global::System.DateTime arg0,
            global::System.Int32
                arg1,
            global::Pritador.Scheduling.Models.Schedule
                arg2)
        {
            var request =
                new global::OrleansCodeGen.Pritador.Fusion.Infrastructure.Grains.Invokable_ISystemGrain_GrainReference_C1267143();
            request.arg0 = arg0;
            request.arg1 = arg1;
            using var _ = CopyContextPool.GetContext();
            request.arg2 = _copier5.DeepCopy(arg2, _);
            return InvokeAsync<global::System.DateTime[]>(request).AsTask();
        }
    }
}
#pragma warning restore 1591, 1573, 451, 1591
