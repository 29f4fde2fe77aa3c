using System;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using Bisturi.Nucleo.Sistema;


namespace Bisturi.Nucleo;

/// <summary>The Windows system context, computed once when the model loads.</summary>
public sealed record Contexto
{
    /// <summary>The identity of windows_profile and the LTSC branch, DOMAIN DECISIONS.</summary>
    public required string EditionID { get; init; }
    public required InfoSo Edicion { get; init; }
    public required int Build { get; init; }
    /// <summary>
    /// Update build revision, the number after the dot in the full build string.
    /// </summary>
    public required int UBR { get; init; }

    /// <summary>
    /// Formats as build then update revision with a dot, so build 22631 with UBR 4317 gives
    /// "22631.4317".
    /// </summary>
    public string BuildCompleto => $"{Build}.{UBR}";
    /// <summary>
    /// Build 22000 is the first Windows 11 build; CurrentVersion cannot tell 10 from 11 because
    /// both report 6.3.
    /// </summary>
    public bool Windows11 => Build >= 22000;
    /// <summary>
    /// Membership is decided by the exact EditionID string against Ediciones.Ltsc, not by the
    /// product name.
    /// </summary>
    public bool EsLTSC => Ediciones.Ltsc.Contains(EditionID);
    public required string Familia { get; init; }

    /// <summary>BISTURI_EXPERTO / --experto / the UI: shows the advanced actions.</summary>
    public bool ModoExperto { get; init; }

    /// <summary>
    /// Case-insensitive suffix match, so any edition ID ending in "Eval" or "eval" counts as an
    /// evaluation edition.
    /// </summary>
    public bool EsEvaluacion =>
        EditionID.EndsWith("Eval", StringComparison.OrdinalIgnoreCase);
    public bool EsIoT =>
        EditionID.StartsWith("IoT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Defaults to true, so edition checks are skipped unless the loader sets this to false
    /// explicitly.
    /// </summary>
    public bool IgnorarEdicion { get; init; } = true;

    public required bool Admin { get; init; }

    /// <summary>
    /// The identity of the process. Writes into HKCU go to this account, not to the
    /// interactive one, when the AI has elevated under a different account.
    /// </summary>
    public UsuarioSistema? UsuarioProceso { get; init; }

    /// <summary>
    /// The identity of the desktop user, which is NOT necessarily the process's one: an AI
    /// can elevate or impersonate another account. Null when it cannot be read (e.g. a
    /// service with named pipes off).
    /// </summary>
    public UsuarioSistema? UsuarioInteractivo { get; init; }

    /// <summary>
    /// Whether this process's HKCU is the user the applications are going to read. False when
    /// an AI has elevated under another account: an action targeting HKCU must be skipped —
    /// with an [AVISO] carrying the C# snippet to run as the user — rather than written into
    /// the wrong account's registry.
    /// </summary>
    public required bool HkcuDisponible { get; init; }

    /// <summary>
    /// True when the process and the desktop belong to different accounts: the process's
    /// HKCU is not the one the user sees, so anything written there is invisible to them.
    /// </summary>
    public bool ElevadoConOtraCuenta =>
        UsuarioInteractivo is not null && UsuarioProceso?.Sid != UsuarioInteractivo.Sid;

    /// <summary>
    /// Whether a reboot is pending, and why. Some actions cannot be applied in the same
    /// applier round when this is <b>true</b>.
    /// </summary>
    public required ReinicioPendiente ReinicioPendiente { get; init; }

    /// <summary>%COMPUTERNAME%.</summary>
    public required string Equipo { get; init; }
    /// <summary>When the model was loaded — this is part of the [ctx], not a per-action line.</summary>
    public required string Fecha { get; init; }
}
