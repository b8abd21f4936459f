using System;
using System.Windows.Forms;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.XtraReports.UI;
using StoreHelper.Core;
using StoreHelper.Core.Data;

namespace StoreHelper.App.Reports;

/// <summary>
/// Opens the report designer for a template. Saving in the designer writes the layout back as
/// .repx together with the label size and stores the template; returns whether that happened.
/// </summary>
public static class DesignerHost
{
    /// <summary>
    /// The template passed in is changed in place (Repx and label size) on each save, and is stored
    /// each time.
    /// </summary>
    public static bool Edit(LabelTemplate template, Store store, IWin32Window owner)
    {
        var report = LabelReportFactory.LoadOrCreate(template);
        // Captured by the save closure. It stays false unless a save command actually ran.
        var saved = false;

        using var tool = new ReportDesignTool(report);
        if (tool.DesignRibbonForm is Form form)
        {
            form.Text = $"Etiket tasarımı — {template.Name}";
            form.WithIcon();
        }
        tool.DesignRibbonForm.DesignMdiController.AddCommandHandler(
            new SaveHandler(tool.DesignRibbonForm.DesignMdiController, () =>
            {
                // Uses the report open in the active design panel, which can differ from the
                // report first loaded. The loaded report is the fallback.
                var current = tool.DesignRibbonForm.DesignMdiController.ActiveDesignPanel?.Report ?? report;
                template.Repx = LabelReportFactory.ToRepx(current);
                (template.LabelWidthMm, template.LabelHeightMm) = LabelReportFactory.LabelSizeMm(current);
                store.SaveTemplate(template);
                saved = true;
            }));
        // Blocks until the designer closes. The result is true if any save happened during the
        // session.
        tool.ShowRibbonDesignerDialog();
        return saved;
    }

    /// <summary>
    /// Handles SaveFile and SaveFileAs itself: stores the template and marks the designer's
    /// report as saved.
    /// </summary>
    private sealed class SaveHandler : ICommandHandler
    {
        private readonly XRDesignMdiController _controller;
        private readonly Action _save;

        public SaveHandler(XRDesignMdiController controller, Action save)
        {
            _controller = controller;
            _save = save;
        }

        public bool CanHandleCommand(ReportCommand command, ref bool useNextHandler)
        {
            var handled = command is ReportCommand.SaveFile
                or ReportCommand.SaveFileAs;
            // Every other command is passed on to the designer's own handlers.
            useNextHandler = !handled;
            return handled;
        }

        public void HandleCommand(ReportCommand command, object?[] args)
        {
            _save();
            if (_controller.ActiveDesignPanel is { } panel)
            {
                // Marked as saved so the designer does not treat the stored layout as having
                // unsaved changes.
                panel.ReportState = ReportState.Saved;
            }
        }
    }
}
