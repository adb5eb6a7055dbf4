using System;
using System.Runtime.Versioning;

namespace IxdeRex.Licensing
{
    /// <summary>Estado de validación de una licencia.</summary>
    public enum LicenseState
    {
        /// <summary>Licencia válida para este equipo y vigente.</summary>
        Valid,
        /// <summary>Licencia corrupta, ilegible o con formato incorrecto.</summary>
        Invalid,
        /// <summary>Licencia válida para este equipo pero vencida.</summary>
        Expired,
        /// <summary>Licencia válida pero emitida para otro equipo.</summary>
        WrongMachine
    }

    /// <summary>Resultado de validar una licencia.</summary>
    public sealed record LicenseCheck(
        LicenseState State,
        string Message,
        DateTime? Expiry = null,
        int DaysRemaining = 0)
    {
        public bool IsValid => State == LicenseState.Valid;
    }
}
