/*
 * Wraps one profile point as an editable grid row. Setters write straight through to the wrapped
 * ProfilePoint, raise change events for the bound columns and then call onChanged so the owner can
 * recompute its state. Pulse and Watt are derived from Height on every read, using the max pulse
 * and FTP fixed at construction.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Zeilen-Wrapper eines Profilpunkts fuer das Profil-Grid im Einstellungs-Tab.
/// Bindet an INotifyPropertyChanged; Aenderungen am
/// Profil-Element propagieren ueber onChanged in den RefreshDirty-Zustand.
/// </summary>
public class ProfilePointRow : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler PropertyChanged;

	void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

	public BrinoLin.Model.ProfilePoint ProfilePoint { get; }

	readonly int maxPulse;
	readonly bool isPowerProfile;
	readonly bool isRelative;
	readonly int ftp;
	readonly Action onChanged;

	public static readonly decimal MinPowerWatt = 25;
	public static readonly decimal MinPowerPercent = 1;

	public ProfilePointRow(BrinoLin.Model.ProfilePoint profilePoint,
		int maxPulse, bool isPowerProfile, bool isRelative, int ftp,
		Action onChanged)
	{
		ProfilePoint = profilePoint;
		this.maxPulse = maxPulse;
		this.isPowerProfile = isPowerProfile;
		this.isRelative = isRelative;
		this.ftp = ftp;
		this.onChanged = onChanged;
	}

	public decimal Position
	{
		get => ProfilePoint.Position;
		set
		{
			// Unchanged values return early, so onChanged fires only on real edits.
			if (ProfilePoint.Position == value) return;
			ProfilePoint.Position = value;
			RaisePropertyChanged();
			onChanged?.Invoke();
		}
	}

	public decimal Height
	{
		get => ProfilePoint.Height;
		set
		{
			var minimum = isRelative ? MinPowerPercent : MinPowerWatt;
			// Power profiles clamp low input before the equality check. For example, a relative
			// profile given 0 stores 1 and an absolute one given 10 stores 25; other profiles
			// accept any value.
			if (isPowerProfile && value < minimum) value = minimum;
			if (ProfilePoint.Height == value) return;
			ProfilePoint.Height = value;
			RaisePropertyChanged();
			// Pulse and Watt are recomputed from Height on read, so both are re-raised. Example:
			// maxPulse 180 and Height 72.5 give 130.5, which Convert.ToInt32 rounds to even,
			// giving 130.
			RaisePropertyChanged(nameof(Pulse));
			RaisePropertyChanged(nameof(Watt));
			onChanged?.Invoke();
		}
	}

	/// <summary>
	/// Aus Prozenzsatz hochgerechnete Pulswerte
	/// </summary>
	public int Pulse => Convert.ToInt32(maxPulse * Height / 100.0m);

	/// <summary>
	/// Aus Prozenzsatz und FTP-Leistung hochgerechnete Leistungswerte
	/// </summary>
	public int Watt => Convert.ToInt32(ftp * Height / 100.0m);
}
