/*
 * Backs the preferences page. Settings stored outside Prefs (auto login, serial logging, log
 * level, value bar scale, average display and four Strava values) are edited through BufferedValue
 * copies, while Prefs tracks its own changes with SaveChanges, RollbackChanges and HasChanges.
 * Every buffered setter and every Prefs change event ends in RefreshDirty, and its IsDirty result
 * enables Save and Cancel and answers the leave-page guard. Saving validates the ANT interface
 * path and then commits Prefs before the buffers; cancelling rolls both back and re-raises all
 * bindings. RefreshStates and the view model's own PropertyChanged handler keep the ergometer and
 * efficiency factor radio flags in step with Prefs, and a cancellable async flow connects to
 * Strava after committing only the Strava buffers.
 */
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
	public class PreferencesViewModel : MvxViewModel, IShellChildViewModel, IUnsavedChangesGuard, IDisposable
	{
		/// <summary>
		/// LogLevel.None is excluded, so the picker offers only levels that still write messages.
		/// </summary>
		public IEnumerable<LogLevel> LogLevels { get; } = Enum.GetValues<LogLevel>().Where(l => l != LogLevel.None);

		#region Buffered Fields
		// Buffered-Feld-Werte: hält intern den Wert aus dem Settings-Speicher und einen
		// Zwischenpuffer. Lesen/Schreiben der Properties arbeiten nur gegen den Puffer,
		// bis der Anwender auf Speichern / Zurücksetzen klickt.
		private BufferedValue<bool> autoLogin;

		private BufferedValue<bool> enableSerialPortLogging;

		private BufferedValue<LogLevel> logLevel;

		private BufferedValue<int> valueBarScalePercent;

		private BufferedValue<bool> showAverageValues;

		private BufferedValue<bool> stravaEnabled;

		private BufferedValue<bool> stravaAutoUpload;

		private BufferedValue<string> stravaClientId;

		private BufferedValue<string> stravaClientSecret;
		#endregion

		// Internal, damit die Tests des ViewModels ohne Portabilizer auskommen
		internal PreferencesViewModel()
		{
			// The test constructor leaves every service null. This works only because each
			// BufferedValue reads its store lazily, so a buffer whose property is never touched
			// never calls its reader.
			CreateBuffers();
		}

		public PreferencesViewModel(BrinoLinApplication application,
			ILogger<SplashScreenViewModel> logger,
			IDialogService dialogService,
			ISettings settings,
			Prefs prefs,
			ImageService imageService,
			StravaClient strava,
			IStravaSettings stravaSettings)
		{
			Strava = strava;
			StravaSettings = stravaSettings;
			Application = application;
			DialogService = dialogService;
			Settings = settings;
			Logger = logger;
			Prefs = prefs;
			ImageService = imageService;
			CreateBuffers();

			// Prefs is watched so that edits made directly on Prefs, for example by the Browse or
			// reset commands, still update IsDirty and the dependent flags. Dispose removes this
			// handler.
			Prefs.PropertyChanged += Prefs_PropertyChanged;
		}
		private void CreateBuffers()
		{
			// Each buffer gets a reader and a writer for its store. The Strava readers turn a null
			// id or secret into an empty string, so an empty entry compares equal and does not
			// look dirty.
			autoLogin = new BufferedValue<bool>(() => Settings.AutoLogin, v => Settings.AutoLogin = v);
			enableSerialPortLogging = new BufferedValue<bool>(() => Reg.EnableSerialPortLogging, v => Reg.EnableSerialPortLogging = v);
			// The writer here is LoggingConfig.ApplyLogLevel rather than a Reg setter, so
			// committing goes through that call while the initial value is read from Reg.
			logLevel = new BufferedValue<LogLevel>(() => Reg.LogLevel, LoggingConfig.ApplyLogLevel);
			valueBarScalePercent = new BufferedValue<int>(() => Settings.ValueBarScalePercent, v => Settings.ValueBarScalePercent = v);
			showAverageValues = new BufferedValue<bool>(() => Settings.ShowAverageValues, v => Settings.ShowAverageValues = v);
			stravaEnabled = new BufferedValue<bool>(() => StravaSettings.StravaEnabled, v => StravaSettings.StravaEnabled = v);
			stravaAutoUpload = new BufferedValue<bool>(() => StravaSettings.StravaAutoUpload, v => StravaSettings.StravaAutoUpload = v);
			stravaClientId = new BufferedValue<string>(() => StravaSettings.StravaClientId ?? "", v => StravaSettings.StravaClientId = v);
			stravaClientSecret = new BufferedValue<string>(() => StravaSettings.StravaClientSecret ?? "", v => StravaSettings.StravaClientSecret = v);
			// The Strava buffers are kept separately so CommitStrava can persist them on their own
			// before connecting, while buffers holds all nine for Save, Cancel and the dirty
			// check.
			stravaBuffers = new IBufferedValue[] { stravaEnabled, stravaAutoUpload, stravaClientId, stravaClientSecret };

			buffers = new List<IBufferedValue> { autoLogin, enableSerialPortLogging, logLevel, valueBarScalePercent, showAverageValues }
				.Concat(stravaBuffers).ToArray();
		}

		private IBufferedValue[] buffers;

		private IBufferedValue[] stravaBuffers;

		private bool isDirty;

		/// <summary>
		/// Setter eines gepufferten Wertes: speichert im Zwischenspeicher, propagiert die
		/// Property-Änderung für die Bindung und aktualisiert den Dirty-Zustand.
		/// </summary>
		private void SetBuffered<T>(BufferedValue<T> buffer, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
		{
			buffer.Value = value;
			RaisePropertyChanged(propertyName);
			// Setting a field back to its loaded value clears the dirty state again, because
			// BufferedValue compares against its saved copy and does not count edits.
			RefreshDirty();
		}

		/// <summary>
		/// Gibt es ungesicherte Änderungen (Puffer oder Prefs)?
		/// </summary>
		public bool IsDirty
		{
			get => isDirty;
			private set
			{
				// SetProperty returns true only when the flag actually flips, so the two commands
				// re-query CanExecute only on transitions and not on every edit.
				if (SetProperty(ref isDirty, value))
				{
					SaveCommand.RaiseCanExecuteChanged();
					CancelCommand.RaiseCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// Berechnet den Dirty-Zustand aus allen gepufferten Werten und Prefs.
		/// </summary>
		public bool RefreshDirty()
		{
			// The null guards cover the test constructor, where Prefs is null. For example, Prefs
			// without changes and only logLevel edited gives true.
			var dirty = (Prefs?.HasChanges ?? false) || (buffers?.Any(b => b.IsDirty) ?? false);
			IsDirty = dirty;
			return dirty;
		}

		public virtual BrinoLin.Core.Services.ImageService ImageService { get; }

		BrinoLinApplication Application { get; }

		IDialogService DialogService { get; }

		public ISettings Settings { get; }

		ILogger Logger { get; }

		StravaClient Strava { get; }
		IStravaSettings StravaSettings { get; }

Prefs _prefs;
		public Prefs Prefs
		{
			get => _prefs; set => SetProperty(ref _prefs, value);
		}

		/// <summary>
		/// A new binder is created on every access and looks up texts by the concrete type name, so
		/// a subclass resolves its own text keys.
		/// </summary>
		public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

		public ShellViewModel Shell { get; set; }
		private void Prefs_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only the gear shift flag feeds derived state (the bound fields' enabled flags), and
			// only the override changes the displayed ANT path. Every other Prefs property just
			// updates IsDirty below.
			if (e.PropertyName == nameof(Prefs.AutomaticGearShift))
			{
				RefreshStates();
			}
			else if (e.PropertyName == nameof(Prefs.AntInterfaceExePathOverride))
			{
				RaisePropertyChanged(nameof(AntInterfaceExePath));
				RaisePropertyChanged(nameof(CanEditAntInterfaceExePath));
			}
			RefreshDirty();
		}

		public void Dispose()
		{
			if (Prefs != null)
			{
				Prefs.PropertyChanged -= Prefs_PropertyChanged;
			}
			// Cancels a Strava connect that is still waiting, so ConnectStravaAsync ends through
			// its OperationCanceledException branch.
			stravaConnectCts?.Cancel();
		}

		public override Task Initialize()
		{
			// The handler is subscribed before RefreshStates so that the radio flags RefreshStates
			// sets pass through it. That handler then recomputes
			// CanEditUserDefinedEfficiencyFactor when EfUserDefined becomes true.
			PropertyChanged += PreferencesViewModel_PropertyChanged;
			RefreshStates();
			return base.Initialize();
		}

		/// <summary>
		/// Maps radio selections back onto Prefs. Each branch writes Prefs only when the value
		/// differs. Re-entry through RefreshStates stops because SetProperty raises no event for a
		/// flag that already holds its value, and a flag turning false matches no branch's effect.
		/// </summary>
		private void PreferencesViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (nameof(TypeBike).Equals(e.PropertyName) && TypeBike)
			{
				if (Prefs.ErgoType != ErgometerType.Fahrradergometer)
				{
					Prefs.ErgoType = ErgometerType.Fahrradergometer;
				}
				// After a switch to bike, RefreshStates forces the factor to 25.0 and locks both
				// edit flags.
				RefreshStates();
			}
			else if (nameof(TypeCrosstrainer).Equals(e.PropertyName) && TypeCrosstrainer)
			{
				if (Prefs.ErgoType != ErgometerType.Crosstrainer)
				{
					Prefs.ErgoType = ErgometerType.Crosstrainer;
				}
				RefreshStates();
			}
			else if (nameof(Ef125).Equals(e.PropertyName))
			{
				if (Ef125 && Prefs.EfficiencyFactor != 12.5)
				{
					Prefs.EfficiencyFactor = 12.5;
				}
			}
			else if (nameof(Ef167).Equals(e.PropertyName))
			{
				if (Ef167 && Prefs.EfficiencyFactor != 16.7)
				{
					Prefs.EfficiencyFactor = 16.7;
				}
			}
			else if (nameof(EfUserDefined).Equals(e.PropertyName))
			{
				if (EfUserDefined)
				{
					// Free entry is unlocked only for a crosstrainer. For a bike, the user-defined
					// radio just displays the forced 25.0.
					CanEditUserDefinedEfficiencyFactor = Prefs.ErgoType == ErgometerType.Crosstrainer;
				}
			}
		}


		/// <summary>
		/// Derives the radio and enable flags from Prefs, and sets only the flags that become true.
		/// Example: a crosstrainer with factor 20.0 gets TypeCrosstrainer, CanEditEfficiencyFactor
		/// and CanEditUserDefinedEfficiencyFactor true and selects EfUserDefined. A bike always
		/// ends at 25.0, which matches neither preset, so EfUserDefined is selected there too.
		/// </summary>
		private void RefreshStates()
		{
			if (Prefs.ErgoType == ErgometerType.Fahrradergometer)
			{
				TypeBike = true;
				if (Prefs.EfficiencyFactor != 25.0) 
				{
					Prefs.EfficiencyFactor = 25.0;
				}
				CanEditEfficiencyFactor = false;
				CanEditUserDefinedEfficiencyFactor = false;
			}
			else
			{
				TypeCrosstrainer = true;
				CanEditEfficiencyFactor = true;
				CanEditUserDefinedEfficiencyFactor = Prefs.EfficiencyFactor != 16.7 && Prefs.EfficiencyFactor != 12.5;
			}

			if (Prefs.EfficiencyFactor == 16.7)
			{
				Ef167 = true;
			}
			else if (Prefs.EfficiencyFactor == 12.5)
			{
				Ef125 = true;
			}
			else
			{
				EfUserDefined = true;
			}
			// Both bound fields follow the automatic gear shift flag, which Prefs_PropertyChanged
			// also watches to rerun this method.
			UpperBoundEnabled = Prefs.AutomaticGearShift;
			LowerBoundEnabled = Prefs.AutomaticGearShift;
		}

		/// <summary>
		/// Enabled only while IsDirty. The bool from SaveAsync is dropped here and is used only by
		/// ConfirmLeaveAsync.
		/// </summary>
		public virtual IMvxAsyncCommand SaveCommand => saveCommand ??= new MvxAsyncCommand(async () => { await SaveAsync(); }, () => IsDirty);

		private IMvxAsyncCommand saveCommand;

		private Task<bool> SaveAsync()
		{
			// A non-empty path that does not exist on disk aborts the save before anything is
			// written, so Prefs and all buffers stay pending. An empty or whitespace path passes.
			if (!string.IsNullOrWhiteSpace(Prefs.AntInterfaceExePath) && !System.IO.File.Exists(Prefs.AntInterfaceExePath))
		{
			DialogService.Info(TextSource.GetText("AntInterfaceExePathInvalid"));
			return Task.FromResult(false);
		}
		// Prefs zuerst, dann die gepufferten Werte.
			Prefs.SaveChanges();
			// Commit writes only buffers that differ from their saved copy, so unchanged settings
			// are not rewritten.
			foreach (var buffer in buffers)
			{
				buffer.Commit();
			}
		// Die Einheiten-Umrechnungsbasis nachziehen: nach dem Zurücksetzen bzw. dem
		// Ändern des Systems sollen die Anzeigen sofort in den neuen Einheiten rechnen
		UnitConverter.Update(Prefs);
		// After the commits each buffer's saved copy equals its value, so this turns IsDirty false
		// unless Prefs still reports changes.
		RefreshDirty();
		return Task.FromResult(true);
	}

	public virtual IMvxAsyncCommand CancelCommand => cancelCommand ??= new MvxAsyncCommand(CancelAsync, () => IsDirty);

	private IMvxAsyncCommand cancelCommand;

	private Task CancelAsync()
		{
			// Prefs is rolled back before RefreshStates so the flags are rebuilt from the restored
			// values. Reset touches only loaded buffers, and an untouched one still reads from the
			// store.
			Prefs.RollbackChanges();
			foreach (var buffer in buffers)
			{
				buffer.Reset();
			}
			RefreshStates();
			// An empty property name tells bindings that every property changed, so each buffered
			// field shows its restored value.
			RaisePropertyChanged(string.Empty);
			RefreshStravaState();
			RefreshDirty();
			return Task.CompletedTask;
		}

		/// <summary>
		/// Reading this also recomputes and stores IsDirty, so it may raise CanExecuteChanged as a
		/// side effect.
		/// </summary>
		public bool HasUnsavedChanges => RefreshDirty();

		/// <summary>
		/// Decides whether navigation may proceed. With nothing pending it returns true. Otherwise
		/// Cancel (null) means stay, Save returns SaveAsync's result, and Discard runs a full
		/// CancelAsync and then leaves.
		/// </summary>
		public async Task<bool> ConfirmLeaveAsync()
		{
			if (!RefreshDirty())
			{
				return true;
			}
			var result = DialogService.YesNoCancelDialog(TextSource.GetText("UnsavedChangesTitle"),
				TextSource.GetText("UnsavedChangesMessage"),
				TextSource.GetText("Save"), TextSource.GetText("Discard"), TextSource.GetText("Cancel"));
			if (result == null)
			{
				return false;
			}
			if (result == true)
			{
				// Wie der Speichern-Button: bei ungültigen Werten (z.B. ungültiger
				// ANT+-Pfad) nicht wegnavigieren, die Settings bleiben geöffnet.
				return await SaveAsync();
			}
			await CancelAsync();
			return true;
		}

		public IMvxAsyncCommand ResetValuesCommand => resetValuesCommand ??= new MvxAsyncCommand(ResetValuesAsync, () => true);

		private IMvxAsyncCommand resetValuesCommand;

		private Task ResetValuesAsync()
		{
			// These defaults are written straight to Prefs, so Save persists them and Cancel rolls
			// them back like any other Prefs edit.
			Prefs.Cr = 0.006;
			Prefs.CwA = 0.25;
			return Task.CompletedTask;
		}
		/// <summary>
		/// Pfad zur Ant-Interface.exe (Anzeige und Bearbeitung)
		/// </summary>
		public string AntInterfaceExePath
		{
			// Reads the effective path from Prefs. Writes go to the override and are dropped while
			// the interface is bundled; Prefs_PropertyChanged then re-raises this property.
			get => Prefs?.AntInterfaceExePath ?? "";
			set
			{
				if (Prefs != null && !Prefs.AntInterfaceBundled)
				{
					Prefs.AntInterfaceExePathOverride = value;
				}
			}
		}

		/// <summary>
		/// Mitgelieferte Wurzel (Onefile): Pfad ist verbindlich, nur lesbar anzeigen
		/// </summary>
		public bool AntInterfaceExePathReadOnly => Prefs?.AntInterfaceBundled ?? false;

		public bool CanEditAntInterfaceExePath => !AntInterfaceExePathReadOnly;

		private IMvxCommand browseAntInterfaceExePathCommand;

		public IMvxCommand BrowseAntInterfaceExePathCommand => browseAntInterfaceExePathCommand ??= new MvxCommand(BrowseAntInterfaceExePath);

		private void BrowseAntInterfaceExePath()
		{
			if (DialogService.OpenFileDialog(out var fileName))
			{
				// Only a confirmed dialog writes the override; Prefs_PropertyChanged then
				// refreshes the displayed path and the dirty state.
				Prefs.AntInterfaceExePathOverride = fileName;
			}
		}

		private IMvxCommand openLogDirectoryCommand;

		public IMvxCommand OpenLogDirectoryCommand => openLogDirectoryCommand ??= new MvxCommand(OpenLogDirectory);

		private void OpenLogDirectory()
		{
			// The logs folder lies under the per-user local application data folder.
			// UseShellExecute lets the shell open the folder with its default handler instead of
			// starting it as a program.
			var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoLin3", "logs");
			if (System.IO.Directory.Exists(dir))
			{
				// Explorer per shell-execute öffnen (Ordner)
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
			}
			else
			{
				DialogService.Info(TextSource.GetText("LogDirectoryMissing"));
			}
		}

		/// <summary>
		/// Serielles Port-Logging aktivieren (Debug, danach Neustart)
		/// </summary>
		public bool EnableSerialPortLogging
		{
			get => enableSerialPortLogging.Value;
			set => SetBuffered(enableSerialPortLogging, value);
		}

		/// <summary>
		/// Beim Programmstart automatisch einloggen
		/// </summary>
		public bool AutoLogin
		{
			get => autoLogin.Value;
			set => SetBuffered(autoLogin, value);
		}

		/// <summary>
		/// Anzuwendender Log-Level (bei Standard-Host)
		/// </summary>
		public LogLevel LogLevel
		{
			get => logLevel.Value;
			set => SetBuffered(logLevel, value);
		}

		/// <summary>
		/// Skalierung der Leistungs- und HF-Anzeige
		/// </summary>
		public int ValueBarScalePercent
		{
			get => valueBarScalePercent.Value;
			set => SetBuffered(valueBarScalePercent, value);
		}

		/// <summary>
		/// Mittelwert neben dem Momentanwert anzeigen
		/// </summary>
		public bool ShowAverageValues
		{
			get => showAverageValues.Value;
			set => SetBuffered(showAverageValues, value);
		}

		/// <summary>
		/// Upload von Trainings auf Strava aktiv
		/// </summary>
		public bool IsStravaEnabled
		{
			get => stravaEnabled.Value;
			set
			{
				// Auto upload availability depends on this flag, so that binding is refreshed
				// right after the buffer changes.
				SetBuffered(stravaEnabled, value);
				RaisePropertyChanged(nameof(CanSetStravaAutoUpload));
			}
		}

		/// <summary>
		/// Trainings nach der Speicherung automatisch hochladen
		/// </summary>
		public bool IsStravaAutoUpload
		{
			get => stravaAutoUpload.Value;
			set => SetBuffered(stravaAutoUpload, value);
		}

		/// <summary>
		/// Strava-Verbindung vorhanden und Hochladen aktiv
		/// </summary>
		public bool CanSetStravaAutoUpload => IsStravaEnabled && Strava.IsConnected;

		/// <summary>
		/// Client ID der eigenen Strava-API-Anwendung
		/// </summary>
		public string StravaClientId
		{
			get => stravaClientId.Value;
			set
			{
				// Input is trimmed and null becomes empty before buffering, so whitespace alone
				// neither counts as entered credentials nor marks the page dirty. CanConnectStrava
				// is re-raised because it depends on this value.
				SetBuffered(stravaClientId, value?.Trim() ?? "");
				RaisePropertyChanged(nameof(CanConnectStrava));
			}
		}

		/// <summary>
		/// Client Secret der eigenen Strava-API-Anwendung (wird nicht angezeigt)
		/// </summary>
		public string StravaClientSecret
		{
			get => stravaClientSecret.Value;
			set
			{
				SetBuffered(stravaClientSecret, value?.Trim() ?? "");
				RaisePropertyChanged(nameof(CanConnectStrava));
			}
		}

		/// <summary>
		/// Strava-Einstellungen aus den Puffern in die Strava-Einstellungen übernehmen
		/// und sichern (vor dem Verbindungsaufbau, damit Tokens den Zugangsdaten folgen)
		/// </summary>
		private void CommitStrava()
		{
			// Only the four Strava buffers are written, so other pending edits stay dirty and
			// remain under Save or Cancel.
			foreach (var buffer in stravaBuffers)
			{
				buffer.Commit();
			}
			RefreshDirty();
		}

		/// <summary>
		/// Strava-Verbindung vorhanden (Zugangsdaten nicht im UI preisgeben)
		/// </summary>
		public bool IsStravaConnected => Strava.IsConnected;

		/// <summary>
		/// Anmeldung nur wenn Client ID und Secret vollständig eingegeben sind
		/// </summary>
		private bool StravaCredentialsEntered => !string.IsNullOrWhiteSpace(StravaClientId) && !string.IsNullOrWhiteSpace(StravaClientSecret);

		/// <summary>
		/// Also false during a connect attempt, so a second flow cannot start while the first owns
		/// stravaConnectCts.
		/// </summary>
		public bool CanConnectStrava => StravaCredentialsEntered && !isStravaConnecting;

		public string StravaStatus
		{
			get
			{
				// The connecting state is checked before the connection, so the old connection is
				// not shown while a new one is pending.
				if (isStravaConnecting)
				{
					return TextSource.GetText("StravaStatusConnecting");
				}
				return Strava.IsConnected
					? TextSource.GetText("StravaStatusConnected", Strava.AthleteName)
					: TextSource.GetText("StravaStatusNotConnected");
			}
		}

		private bool isStravaConnecting;

		public bool IsStravaConnecting => isStravaConnecting;

		/// <summary>
		/// Hilfsmethode: alle von der Strava-Anmeldung abhängigen Ansichten auffrischen
		/// </summary>
		private void RefreshStravaState()
		{
			RaisePropertyChanged(nameof(IsStravaConnecting));
			RaisePropertyChanged(nameof(IsStravaConnected));
			RaisePropertyChanged(nameof(CanSetStravaAutoUpload));
			RaisePropertyChanged(nameof(CanConnectStrava));
			RaisePropertyChanged(nameof(StravaStatus));
		}

		private IMvxAsyncCommand connectStravaCommand;

		public IMvxAsyncCommand ConnectStravaCommand => connectStravaCommand ??= new MvxAsyncCommand(ConnectStravaAsync);

		private async Task ConnectStravaAsync()
		{
			// This checks the buffered values before anything is committed, so missing credentials
			// change no stored setting.
			if (!StravaCredentialsEntered)
			{
				DialogService.Info(TextSource.GetText("StravaCredentialsMissing"));
				return;
			}
			// Zugangsdaten und Tokens müssen gesichert sein, bevor die Websitzung antwortet
			CommitStrava();
			// The flag and token source are set before RefreshStravaState so that the status text,
			// the connect button and the cancel command already see the running attempt.
			isStravaConnecting = true;
			stravaConnectCts = new System.Threading.CancellationTokenSource();
			RefreshStravaState();
			try
			{
				// The callback opens the authorization URL through the shell in the default
				// browser. The attempt gives up after five minutes or when the token is cancelled.
				await Strava.ConnectAsync(url => System.Diagnostics.Process.Start(
					new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }),
					TextSource.GetText("StravaConnectPage"),
					TimeSpan.FromMinutes(5),
					stravaConnectCts.Token);
				DialogService.Info(TextSource.GetText("StravaConnected"));
			}
			catch (OperationCanceledException)
			{
				// Abbruch per Abbrechen-Knopf
			}
			catch (StravaException ex)
			{
				// A StravaException's Kind is logged, and StravaUploadFlow.Describe turns the
				// exception into user text. Any other exception falls to the next branch and shows
				// its raw message.
				Logger?.LogWarning(ex, "Verbindung zu Strava fehlgeschlagen ({Kind})", ex.Kind);
				DialogService.Info(TextSource.GetText("StravaConnectFailed", StravaUploadFlow.Describe(ex, TextSource)));
			}
			catch (Exception ex)
			{
				Logger?.LogError(ex, "Verbindung zu Strava fehlgeschlagen");
				DialogService.Info(TextSource.GetText("StravaConnectFailed", ex.Message));
			}
			finally
			{
				// This runs on success, cancel and failure alike. Clearing stravaConnectCts makes
				// the cancel command and Dispose do nothing afterwards.
				isStravaConnecting = false;
				stravaConnectCts?.Dispose();
				stravaConnectCts = null;
				RefreshStravaState();
			}
		}

		private System.Threading.CancellationTokenSource stravaConnectCts;

		private IMvxCommand cancelConnectStravaCommand;

		/// <summary>
		/// stravaConnectCts is non-null only during ConnectStravaAsync, so outside an attempt this
		/// command has no effect.
		/// </summary>
		public IMvxCommand CancelConnectStravaCommand => cancelConnectStravaCommand ??= new MvxCommand(() => stravaConnectCts?.Cancel());

		private IMvxCommand disconnectStravaCommand;

		public IMvxCommand DisconnectStravaCommand => disconnectStravaCommand ??= new MvxCommand(() =>
		{
			// Only the connection is dropped. The client id, the secret and their buffers are left
			// as they are.
			Strava.Disconnect();
			RefreshStravaState();
		});

		private IMvxCommand openStravaApiSettingsCommand;

		public IMvxCommand OpenStravaApiSettingsCommand => openStravaApiSettingsCommand ??= new MvxCommand(() =>
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.strava.com/settings/api") { UseShellExecute = true }));

		#region Einheitensystem

		public IEnumerable<UnitSystem> UnitSystems { get; } = Enum.GetValues<UnitSystem>();

		public IEnumerable<DistanceUnit> DistanceUnits { get; } = Enum.GetValues<DistanceUnit>();

		public IEnumerable<ElevationUnit> ElevationUnits { get; } = Enum.GetValues<ElevationUnit>();

		public IEnumerable<WeightUnit> WeightUnits { get; } = Enum.GetValues<WeightUnit>();

		#endregion

		#region Profil

		bool typeBike;
		/// <summary>
		/// These radio flags are not persisted themselves; PreferencesViewModel_PropertyChanged
		/// maps them onto Prefs.
		/// </summary>
		public bool TypeBike
		{
			get => typeBike;
			set => SetProperty(ref typeBike, value);
		}

		bool typeCrosstrainer;
		public bool TypeCrosstrainer
		{
			get => typeCrosstrainer;
			set => SetProperty(ref typeCrosstrainer, value);
		}

		bool lowerBoundEnabled;
		public bool LowerBoundEnabled
		{
			get => lowerBoundEnabled; set => SetProperty(ref lowerBoundEnabled, value);
		}

		bool upperBoundEnabled;
		public bool UpperBoundEnabled
		{
			get => upperBoundEnabled; set => SetProperty(ref upperBoundEnabled, value);
		}

		bool canEditEfficiencyFactor;

		public bool CanEditEfficiencyFactor
		{
			get => canEditEfficiencyFactor; set => SetProperty(ref canEditEfficiencyFactor, value);
		}

		bool canEditUserDefinedEfficiencyFactor;

		public bool CanEditUserDefinedEfficiencyFactor
		{
			get => canEditUserDefinedEfficiencyFactor; set => SetProperty(ref canEditUserDefinedEfficiencyFactor, value);
		}

		bool efUserDefined;
		public bool EfUserDefined
		{
			get => efUserDefined; set => SetProperty(ref efUserDefined, value);
		}

		bool ef167;
		public bool Ef167
		{
			get => ef167; set => SetProperty(ref ef167, value);
		}
		public bool ef125;
		public bool Ef125
		{
			get => ef125; set => SetProperty(ref ef125, value);
		}

		#endregion

		/// <summary>
		/// Gepufferter Wert (ISP): Intern ein gehaltener Wert aus Zwischenspeicher und
		/// gespeichertem Anzeigewert. Dirty-Prüfung, Commit (Zwischenspeicher in den
		/// Anzeigewert) und Reset (Zwischenspeicher verwerfen) als Operationen.
		/// </summary>
		private interface IBufferedValue
		{
			bool IsDirty { get; }

			void Commit();

			void Reset();
		}

		/// <summary>
		/// Holds a lazily loaded saved copy and an edited value for one setting. The reader runs
		/// once, on the first access to Value, so later changes to the store are not picked up.
		/// Example: the store holds true and the user sets false, so IsDirty is true; Commit writes
		/// false and makes it the saved copy, while Reset would restore true.
		/// </summary>
		private sealed class BufferedValue<T> : IBufferedValue
		{
			private readonly Func<T> read;
			private readonly Action<T> write;
			private T saved;
			private T value;
			private bool loaded;

			public BufferedValue(Func<T> read, Action<T> write)
			{
				this.read = read;
				this.write = write;
			}

			private void Load()
			{
				if (loaded)
				{
					return;
				}
				saved = read();
				value = saved;
				loaded = true;
			}

			public T Value
			{
				get
				{
					Load();
					return value;
				}
				set
				{
					Load();
					this.value = value;
				}
			}

			/// <summary>
			/// An unloaded buffer is never dirty, which also keeps Commit from calling write for
			/// settings the page never read.
			/// </summary>
			public bool IsDirty => loaded && !EqualityComparer<T>.Default.Equals(value, saved);

			public void Commit()
			{
				if (!IsDirty)
				{
					return;
				}
				write(value);
				saved = value;
			}

			public void Reset()
			{
				// Before the first load there is nothing to restore, and the next access still
				// reads the store.
				if (loaded)
				{
					value = saved;
				}
			}
		}
	}
}
