/*
 * Builds the notification-area icon and its dark-themed context menu, and forwards each menu
 * choice to the AppCoordinator passed in. The update entry keeps checks from overlapping with a
 * flag and disables itself while a check runs. Each time the menu opens, the entry is
 * re-evaluated, because the coordinator's handler can be absent. The icon comes from an
 * application resource and belongs to this object. Dispose frees the icon, the menu and the notify
 * icon.
 */
using System.Drawing;
using System.Windows.Forms;
using FormsApplication = System.Windows.Forms.Application;

namespace DpsMeter.Desktop.Services;

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly ContextMenuStrip menu;
    private readonly Icon applicationIcon;
    /// <summary>
    /// True while a menu-started update check is awaiting. It blocks a second click and keeps the
    /// item disabled when the menu opens.
    /// </summary>
    private bool checkingUpdates;
    private bool disposed;

    public TrayService(AppCoordinator app)
    {
        applicationIcon = LoadApplicationIcon();
        menu = new ContextMenuStrip
        {
            BackColor = Color.FromArgb(23, 36, 45),
            ForeColor = Color.FromArgb(135, 185, 212),
            ShowImageMargin = false,
            Renderer = new ToolStripProfessionalRenderer(new TrayColors())
        };
        menu.Items.Add("Afficher et réactiver les clics", null, (_, _) => app.Restore());
        menu.Items.Add("Changer de mode", null, (_, _) => app.CycleMode());
        menu.Items.Add("Paramètres", null, (_, _) => app.OpenSettings());
        menu.Items.Add("Historique", null, (_, _) => app.OpenHistory());
        var nextBoss = new ToolStripMenuItem("Prochain boss") { Name = "NextBossMenuItem", ForeColor = Color.FromArgb(216, 183, 107) };
        nextBoss.Click += (_, _) => app.Companion.NextBosses.Open();
        menu.Items.Add(nextBoss);
        var update = new ToolStripMenuItem("Rechercher une mise à jour")
        {
            Name = "CheckForUpdatesMenuItem",
            ForeColor = Color.FromArgb(216, 183, 107)
        };
        update.Click += async (_, _) =>
        {
            // Returns quietly if a check is already running, or if the coordinator has no handler
            // at the moment of the click.
            if (checkingUpdates || app.CheckForUpdatesHandler is not { } check)
            {
                return;
            }

            checkingUpdates = true;
            update.Enabled = false;
            update.Text = "Recherche d’une mise à jour…";
            try
            {
                // Cancellation ends the check silently. Any other failure shows a short notice
                // instead of escaping this async void handler.
                await check();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                Views.UpdatePromptWindow.Notify(app, "La vérification des mises à jour est momentanément indisponible.");
            }
            finally
            {
                checkingUpdates = false;
                // After Dispose the menu no longer exists, so the item is left alone. Otherwise it
                // is re-enabled only if a handler is still set.
                if (!disposed)
                {
                    update.Text = "Rechercher une mise à jour";
                    update.Enabled = app.CheckForUpdatesHandler is not null;
                }
            }
        };
        menu.Items.Add(update);
        // Enablement is recomputed on every opening, because the handler may be set or cleared
        // after the menu was built.
        menu.Opening += (_, _) => update.Enabled = !checkingUpdates && app.CheckForUpdatesHandler is not null;
        menu.Items.Add(new ToolStripSeparator());
        // Add returns the created item, which is why the colour can be set inline.
        menu.Items.Add("Démarrer la capture", null, async (_, _) => await app.Session.StartCaptureAsync()).ForeColor = Color.FromArgb(136, 198, 160);
        menu.Items.Add("Arrêter la capture", null, (_, _) => app.Session.StopCapture()).ForeColor = Color.FromArgb(216, 183, 107);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => app.Exit()).ForeColor = Color.FromArgb(218, 139, 152);

        icon = new NotifyIcon
        {
            Icon = applicationIcon,
            Text = "Vae Meter · GLOBAL",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => app.Restore();
    }

    private static Icon LoadApplicationIcon()
    {
        // A missing resource throws here, so construction fails rather than showing an empty tray
        // icon.
        var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/VaeMeter;component/Assets/App/app.ico", UriKind.Absolute))
            ?? throw new InvalidOperationException("L'icône de l'application est introuvable.");
        using var stream = resource.Stream;
        // The icon is cloned before the stream and the loaded icon are disposed. The caller owns
        // the clone and frees it in Dispose.
        using var loaded = new Icon(stream);
        return (Icon)loaded.Clone();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Setting the flag first stops a check that finishes later from touching the disposed
        // item. Hiding the icon before disposing removes it from the tray at once.
        disposed = true;
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        applicationIcon.Dispose();
    }

    /// <summary>
    /// Colour table for the menu renderer. Turning off system colours makes the overrides apply,
    /// and the selected and pressed states share one flat colour.
    /// </summary>
    private sealed class TrayColors : ProfessionalColorTable
    {
        public TrayColors() => UseSystemColors = false;
        public override Color ToolStripDropDownBackground => Color.FromArgb(23, 36, 45);
        public override Color MenuBorder => Color.FromArgb(53, 69, 78);
        public override Color MenuItemBorder => Color.FromArgb(71, 98, 117);
        public override Color MenuItemSelected => Color.FromArgb(42, 64, 80);
        public override Color MenuItemSelectedGradientBegin => MenuItemSelected;
        public override Color MenuItemSelectedGradientEnd => MenuItemSelected;
        public override Color MenuItemPressedGradientBegin => MenuItemSelected;
        public override Color MenuItemPressedGradientMiddle => MenuItemSelected;
        public override Color MenuItemPressedGradientEnd => MenuItemSelected;
        public override Color SeparatorDark => MenuBorder;
        public override Color SeparatorLight => MenuBorder;
    }
}
