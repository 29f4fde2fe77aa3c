/*
 * Shows third-party driver packages from the Windows driver store and lets the user mark unused
 * ones and remove them. LeerAsync fetches an InformeDrivers in the background, pre-marks the
 * obsolete packages, and then redraws the summary card (PintarHero) and the row list
 * (PintarLista). The set of marked packages is keyed by OemInf and shared by the checkboxes, the
 * "mark obsolete" button, the delete-button label and EliminarMarcadosAsync. The _ocupado flag
 * stops a read and a deletion from overlapping. After a deletion the page reads the store again,
 * which resets the marks.
 */
using Bisturi.Nucleo.Herramientas;
using Bisturi.Nucleo.Herramientas.Drivers;
using Bisturi.Pantallas.Base;
using Bisturi.Pantallas.Paginas.Filas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Bisturi.Pantallas.Paginas.Herramientas;

/// <summary>Drivers: que se ven los drivers viejos sin usar del almacén y poder quitarlos de verdad.</summary>
public sealed class PaginaDrivers : PaginaBase
{
    /// <summary>
    /// Null until the first read finishes; every paint method returns early while it is null.
    /// </summary>
    private InformeDrivers? _informe;
    /// <summary>
    /// True while a read or a deletion is running. Rows and the delete button check it, so they are
    /// disabled if drawn during that time.
    /// </summary>
    private bool _ocupado;
    /// <summary>
    /// Recreated on each PintarHero; null before the first summary is drawn.
    /// </summary>
    private Button? _btnEliminar;

    private readonly StackPanel _panelHero = new() { Spacing = 8 };
    private readonly StackPanel _lista = new() { Spacing = 6 };
    /// <summary>
    /// Marked packages by OemInf, compared case-insensitively. Marks outlive filter changes because
    /// rows are rebuilt from this set, not from the checkboxes.
    /// </summary>
    private readonly HashSet<string> _marcados = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trimmed search text; an empty value shows every package.
    /// </summary>
    private string _filtro = "";

    public PaginaDrivers(IHost host, Nucleo.Interfaz.PaginaApp pagina) : base(host, pagina)
    {
        Cuerpo.Spacing = 12;
        Cuerpo.Children.Add(_panelHero);

        TextBox buscar = new()
        {
            PlaceholderText = Tx.T("drivers.buscarph", "Filtrar por fabricante, clase o archivo .inf (ej. NVIDIA, Realtek…)"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        Ui.Id(buscar, "drivers_buscar");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(buscar, buscar.PlaceholderText);
        // Each keystroke trims the text and rebuilds only the list. The summary and the marks are
        // left alone.
        buscar.TextChanged += (_, _) => { _filtro = buscar.Text.Trim(); PintarLista(); };
        Cuerpo.Children.Add(buscar);
        Cuerpo.Children.Add(_lista);
    }

    public override void AlMostrar()
    {
        // Reads only on the first visit. Later visits keep the last report until "Volver a buscar"
        // or a deletion refreshes it.
        if (_informe is null && !_ocupado) Lanzar(LeerAsync, "Drivers: leer");
    }

    private async Task LeerAsync()
    {
        if (_ocupado) return;
        _ocupado = true;
        try
        {
            _panelHero.Children.Clear();
            // Placeholder card shown while the store is read; PintarHero replaces it.
            _panelHero.Children.Add(Ui.Tarjeta(Ui.Secundario(Tx.T("drivers.leyendo", "Analizando el almacén de controladores (DriverStore)…"))));
            _lista.Children.Clear();

            // Listar runs on a worker thread so the UI stays responsive.
            InformeDrivers informe = await Task.Run(() => Sv.Drivers.Listar());
            _informe = informe;
            _marcados.Clear();
            // Each read starts with exactly the obsolete packages marked, dropping any earlier
            // manual choices.
            foreach (PaqueteDriver d in informe.Drivers.Where(x => x.EsObsoleto)) _marcados.Add(d.OemInf);

            // Cleared before painting because FilaDriver and ActualizarBotonEliminar enable
            // controls only when not busy. The finally block still clears it if Listar throws.
            _ocupado = false;
            PintarHero();
            PintarLista();
        }
        finally { _ocupado = false; }
    }

    private void PintarHero()
    {
        _panelHero.Children.Clear();
        if (_informe is null) return;

        // A warning replaces the summary only when the read failed and returned no packages. A
        // partial result with an error still shows the normal summary.
        if (!string.IsNullOrEmpty(_informe.Error) && _informe.Drivers.Count == 0)
        {
            _panelHero.Children.Add(Ui.Aviso(Tx.T("drivers.errortit", "No se pudo leer el DriverStore"), _informe.Error, Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning, false));
            return;
        }

        int n = _informe.CantidadSinUso;
        string titular = n == 0
            ? Tx.T("drivers.limpio", "No hay drivers viejos sin uso")
            : Tx.T("drivers.resumen", "{0} drivers sin uso ({1} recuperables)", n, Tamanos.Formato(_informe.BytesSinUso));

        string sub = Tx.T("drivers.sub",
            "Total en DriverStore: {0} paquetes de terceros · {1} obsoletos duplicados. Los drivers en uso están protegidos y nunca se borran.",
            _informe.Drivers.Count, _informe.CantidadObsoletos);

        // Re-reading goes through LeerAsync, which ignores the request while a read or deletion is
        // running.
        Microsoft.UI.Xaml.Controls.Button releer = Ui.Boton("drivers_releer", Tx.T("drivers.releer", "Volver a buscar"), () => Lanzar(LeerAsync, "Drivers: releer"));
        // Discards manual choices and marks only the obsolete packages again. It then refreshes
        // the rows and the delete-button label.
        Microsoft.UI.Xaml.Controls.Button marcarObs = Ui.Boton("drivers_marcar_obs", Tx.T("drivers.marcarobs", "Marcar obsoletos"), () =>
        {
            _marcados.Clear();
            foreach (PaqueteDriver d in _informe.Drivers.Where(x => x.EsObsoleto)) _marcados.Add(d.OemInf);
            PintarLista();
            ActualizarBotonEliminar();
        });
        // Disabled when the report has no obsolete packages.
        marcarObs.IsEnabled = _informe.CantidadObsoletos > 0;
        // Starts with the zero-count label; ActualizarBotonEliminar sets the real label and
        // enabled state straight away.
        _btnEliminar = Ui.BotonPrincipal("drivers_eliminar", Tx.T("drivers.eliminar0", "Eliminar marcados"), () => Lanzar(EliminarMarcadosAsync, "Drivers: eliminar"));
        ActualizarBotonEliminar();

        StackPanel acciones = Ui.Hilera(8, releer, marcarObs, _btnEliminar);
        acciones.VerticalAlignment = VerticalAlignment.Center;

        Grid fila = new() { ColumnSpacing = 14 };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon badge uses the "info" tone when unused packages exist and "ok" when there are
        // none.
        fila.Children.Add(Ui.InsigniaIcono(0xE964, n > 0 ? "info" : "ok", 18));
        StackPanel texto = Ui.Pila(2, new TextBlock { Text = titular, Style = Ui.Estilo("SubtitleTextBlockStyle") }, Ui.Secundario(sub));
        texto.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(texto, 1);
        fila.Children.Add(texto);
        Grid.SetColumn(acciones, 2);
        fila.Children.Add(acciones);

        _panelHero.Children.Add(Ui.TarjetaHero(fila));
    }

    private void PintarLista()
    {
        _lista.Children.Clear();
        if (_informe is null) return;
        IReadOnlyList<PaqueteDriver> visibles = _informe.Drivers;
        // A package matches when the filter appears, ignoring case, in its provider, class,
        // original .inf name or oem name. For example, "nvidia" matches provider "NVIDIA".
        if (_filtro.Length > 0)
            visibles = visibles.Where(d => d.Proveedor.Contains(_filtro, StringComparison.OrdinalIgnoreCase)
                                        || d.Clase.Contains(_filtro, StringComparison.OrdinalIgnoreCase)
                                        || d.InfOriginal.Contains(_filtro, StringComparison.OrdinalIgnoreCase)
                                        || d.OemInf.Contains(_filtro, StringComparison.OrdinalIgnoreCase)).ToList();

        // The same "no match" card appears when the report has no packages at all, even with an
        // empty filter.
        if (visibles.Count == 0)
        {
            _lista.Children.Add(Ui.Tarjeta(Ui.Secundario(Tx.T("drivers.nada", "Ningún driver coincide con ese filtro."))));
            return;
        }
        foreach (PaqueteDriver d in visibles) _lista.Children.Add(FilaDriver(d));
    }

    private Border FilaDriver(PaqueteDriver d)
    {
        // IsChecked is set before the handlers are attached, so building a row does not change
        // _marcados. Packages in use always show unchecked and disabled, even if their OemInf is
        // in the set.
        CheckBox check = new()
        {
            IsChecked = !d.EnUso && _marcados.Contains(d.OemInf),
            IsEnabled = !d.EnUso && !_ocupado,
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(check, d.Proveedor + " " + d.InfOriginal);
        check.Checked += (_, _) => { _marcados.Add(d.OemInf); ActualizarBotonEliminar(); };
        check.Unchecked += (_, _) => { _marcados.Remove(d.OemInf); ActualizarBotonEliminar(); };

        // Chip priority: in use, then obsolete, then "no device" for other unused packages.
        Border chip = d.EnUso ? Etiquetas.Chip(Tx.T("drivers.enuso", "En uso"), "Ok", GlifosEstado.Ok)
            : d.EsObsoleto ? Etiquetas.Chip(Tx.T("drivers.obsoleto", "Obsoleto"), "Aviso", GlifosEstado.Aviso)
            : Etiquetas.Chip(Tx.T("drivers.sinuso", "Sin dispositivo"), "Suave", null);

        // Falls back to the original .inf name when the provider is empty.
        StackPanel titulo = Ui.Hilera(8, Ui.Fuerte((d.Proveedor.Length > 0 ? d.Proveedor : d.InfOriginal) + " · " + d.Clase), chip);
        TextBlock sub = Ui.Secundario($"{d.InfOriginal} ({d.OemInf}) · v{d.Version}{(d.Fecha.Length > 0 ? " · " + d.Fecha : "")}");
        StackPanel textos = Ui.Pila(2, titulo, sub);
        textos.VerticalAlignment = VerticalAlignment.Center;

        // A zero size shows a dash instead of a formatted size.
        TextBlock peso = Ui.Fuerte(d.Bytes > 0 ? Tamanos.Formato(d.Bytes) : "—");
        peso.VerticalAlignment = VerticalAlignment.Center;

        Grid grid = new() { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(check);
        Grid.SetColumn(textos, 1); grid.Children.Add(textos);
        Grid.SetColumn(peso, 2); grid.Children.Add(peso);

        Border tarjeta = Ui.Tarjeta(grid);
        tarjeta.Padding = new Thickness(14, 10, 14, 10);
        tarjeta.MinHeight = 52;
        return tarjeta;
    }

    private void ActualizarBotonEliminar()
    {
        if (_btnEliminar is null || _informe is null) return;
        // Counts marked packages that are not in use, including ones hidden by the filter. For
        // example, two marked packages of 10 and 5 MB give "Eliminar 2" with their 15 MB sum
        // formatted by Tamanos.Formato.
        List<PaqueteDriver> marcados = _informe.Drivers.Where(d => !d.EnUso && _marcados.Contains(d.OemInf)).ToList();
        _btnEliminar.IsEnabled = marcados.Count > 0 && !_ocupado;
        _btnEliminar.Content = marcados.Count == 0
            ? Tx.T("drivers.eliminar0", "Eliminar marcados")
            : Tx.T("drivers.eliminarn", "Eliminar {0} ({1})", marcados.Count, Tamanos.Formato(marcados.Sum(x => x.Bytes)));
    }

    private async Task EliminarMarcadosAsync()
    {
        if (_informe is null || _ocupado) return;
        // Recomputes the selection from the report, so packages in use are left out even if their
        // OemInf is marked.
        List<PaqueteDriver> sel = _informe.Drivers.Where(d => !d.EnUso && _marcados.Contains(d.OemInf)).ToList();
        if (sel.Count == 0) return;

        string liberable = Tamanos.Formato(sel.Sum(x => x.Bytes));
        if (!await Dialogos.Confirmar(this,
                Tx.TN("drivers.conftit", sel.Count, "¿Eliminar 1 driver viejo?", "¿Eliminar {0} drivers viejos?"),
                Tx.T("drivers.confmsj", "Se van a quitar del almacén de Windows ({0}) usando pnputil sin forzar: si Windows detecta que alguno sigue en uso, lo protege automáticamente.", liberable),
                Tx.T("drivers.confbtn", "Eliminar ahora"), Tx.T("boton.cancelar", "Cancelar"))) return;

        // The flag is set only after the user confirms, so cancelling leaves the page usable.
        _ocupado = true;
        Host.Bloquear(Tx.T("drivers.eliminando", "Eliminando drivers viejos del DriverStore…"));
        ResultadoEliminarDrivers r;
        try
        {
            // Host.Bloquear covers the whole removal. The finally block unblocks the host and
            // clears the flag even if Eliminar throws, in which case no message or re-read
            // follows.
            r = await Task.Run(() => Sv.Drivers.Eliminar(sel));
        }
        finally { Host.Desbloquear(); _ocupado = false; }

        string msj = r.Eliminados > 0 ? Tx.T("drivers.ok", "Eliminados: {0} ({1} liberados).", r.Eliminados, Tamanos.Formato(r.BytesLiberados)) : Tx.T("drivers.ninguno", "No se pudo eliminar ningún paquete.");
        // Failures are appended to the success or "none removed" message, with singular or plural
        // wording by count.
        if (r.Fallaron > 0) msj += " " + Tx.TN("drivers.fallaron", r.Fallaron, "{0} protegido o en uso.", "{0} protegidos o en uso.");
        Host.AvisoBreve(msj);

        // Reads the store again so the list shows what was actually removed. This also resets the
        // marks to the remaining obsolete packages.
        await LeerAsync();
    }
}
