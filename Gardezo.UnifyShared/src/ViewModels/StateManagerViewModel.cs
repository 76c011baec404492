/*
 * Backs the new-state dialog. The constructor builds four quickstart templates. The view then sets
 * a title, a template and any inputs that template needs. Validate checks these in a fixed order
 * and returns the first localized error message, or null when all pass. AddStateFromOptions asks
 * the configuration manager for a user state of the chosen kind and exports it as a ".ivs" file in
 * the states directory. Validate must pass before AddStateFromOptions runs, because the latter
 * reads SelectedOption, the instrument, the band and the import path without checking them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Gardezo.Platform;
using Gardezo.UnifyShared.Data;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;

namespace Gardezo.UnifyShared.ViewModels
{
	[Preserve(AllMembers = true)]
	public class StateManagerViewModel : ViewModelBase
	{
		public enum StateTemplateType
		{
			Blank,
			iPA_PIM_Testing,
			ImportFile,
			SweepTesting
		}


		public List<FileInfo> States { get; private set; } = new List<FileInfo>();

		private StateCreationOption? m_selectedOption;
		private string? m_stateTitle;
		private Instrument? m_selectedIPAInstrument;
		private string? m_selectedBandName;

		public StateManagerViewModel()
		{
			// Each option's Type decides which creation branch AddStateFromOptions takes; titles
			// and descriptions are localized string lookups.
			QuickstartOptions = new List<StateCreationOption>
			{
				new StateCreationOption
				{
					Title = Strings.T("StateManager_BlankState_Title"),
					Description = Strings.T("StateManager_BlankState_Description"),
					Type = StateTemplateType.Blank
				},
				new StateCreationOption
				{
					Title = Strings.T("StateManager_SweepTesting_Title"),
					Description = Strings.T("StateManager_SweepTesting_Description"),
					Type = StateTemplateType.SweepTesting
				},
				new StateCreationOption
				{
					Title = Strings.T("StateManager_IpaPimTesting_Title"),
					Description = Strings.T("StateManager_IpaPimTesting_Description"),
					Type = StateTemplateType.iPA_PIM_Testing
				},
				new StateCreationOption
				{
					Title = Strings.T("StateManager_FromFileEllipsis_Title"),
					Description = Strings.T("StateManager_FromFileEllipsis_Description"),
					Type = StateTemplateType.ImportFile
				}
			};
		}

		public void RefreshStateFileList()
		{
			// GetFiles lists every file at the top level of the states directory, not only ".ivs"
			// files. States gets a new list plus an explicit notification because a plain List
			// raises no change events of its own.
			var stateDir = new DirectoryInfo(AppResources.StatesDirectory!);
			States = new List<FileInfo>(stateDir.GetFiles());
			RaisePropertyChanged(() => States);
		}

		public List<StateCreationOption> QuickstartOptions { get; set; }

		public StateCreationOption? SelectedOption
		{
			get => m_selectedOption;
			set => Set(ref m_selectedOption, value);
		}

		public string? StateTitle
		{
			get => m_stateTitle;
			set => Set(ref m_stateTitle, value);
		}

		public List<Instrument> IPAInstruments =>
			AppResources.InstrumentManager.InstrumentsByModel.Values
				.Where(i => i.Type == InstrumentType.IPA).ToList();

		public Instrument? SelectedIPAInstrument
		{
			get => m_selectedIPAInstrument;
			set
			{
				// BandNames is computed from the instrument, so it must be re-announced here. The
				// first band is then preselected, and SelectedBandName becomes null when there is
				// no instrument or it has no Rx bands.
				Set(ref m_selectedIPAInstrument, value);
				RaisePropertyChanged("BandNames");
				SelectedBandName = BandNames?.FirstOrDefault();
			}
		}

		public List<string>? BandNames => SelectedIPAInstrument?.RxBands?.Keys?.ToList();

		public string? SelectedBandName
		{
			get => m_selectedBandName;
			set => Set(ref m_selectedBandName, value);
		}

		public string? ImportFilePath { get; set; }

		/// <summary>
		/// Returns a localized error message or null, checking in order: empty after trimming,
		/// longer than 250 characters, contains an invalid file-name character, or the file already
		/// exists. For example, "  Lab A  " trims to "Lab A" and is then checked against
		/// "&lt;StatesDirectory&gt;/Lab A.ivs".
		/// </summary>
		public string? ValidateStateTitle(string? originalTitle)
		{
			var title = originalTitle?.Trim();

			if (string.IsNullOrEmpty(title))
			{
				return Strings.T("StateManager_MissingStateTitle_Error");
			}

			if (title.Length > 250)
			{
				return Strings.T("StateManager_StateTitleTooLong_Error");
			}

			var invalidFileNameChars = Path.GetInvalidFileNameChars();
			if (title.IndexOfAny(invalidFileNameChars) >= 0)
			{
				// The whole invalid-character set is joined into one string and passed as the
				// message argument.
				return Strings.T("StateManager_StateTitleInvalidCharacters_Error", string.Join("", invalidFileNameChars));
			}

			var path = Path.Combine(AppResources.StatesDirectory!, title) + ".ivs";
			if (File.Exists(path))
			{
				return Strings.T("StateManager_StateTitleAlreadyExists_Error");
			}

			return null;
		}

		public string? Validate()
		{
			var titleError = ValidateStateTitle(StateTitle);
			if (titleError != null) return titleError;

			if (SelectedOption == null)
			{
				return Strings.T("StateManager_MustSelectStateTemplate_Error");
			}

			// Only the iPA PIM and import templates need extra inputs; Blank and SweepTesting pass
			// once the title and template are set.
			if (SelectedOption.Type == StateTemplateType.iPA_PIM_Testing)
			{
				if (SelectedIPAInstrument == null)
				{
					return Strings.T("StateManager_MustSelectIpaModel_Error");
				}
				if (SelectedBandName == null)
				{
					return Strings.T("StateManager_MustSelectStateBand_Error");
				}
			}

			if (SelectedOption.Type == StateTemplateType.ImportFile)
			{
				if (string.IsNullOrWhiteSpace(ImportFilePath))
				{
					return Strings.T("StateManager_MustSelectStateFile_Error");
				}
			}

			return null;
		}

		/// <summary>
		/// Builds the user state for the selected template and exports it, returning the new file
		/// name. filenameRequest, when it is not blank, overrides the trimmed title as the file
		/// name. On failure, errors become notifications; if no user state is loaded at that point,
		/// a blank state is created as a fallback.
		/// </summary>
		public string? AddStateFromOptions(string? filenameRequest = null)
		{
			try
			{
				UserStateModel? userState = null;
				if (SelectedOption.Type == StateTemplateType.Blank) {
					userState = AppResources.ConfigurationManager.CreateBlankUserState();
				}
				if (SelectedOption.Type == StateTemplateType.SweepTesting) {
					userState = AppResources.ConfigurationManager.CreateSweepTestingUserState();
				}
				if (SelectedOption.Type == StateTemplateType.iPA_PIM_Testing) {
					userState = AppResources.ConfigurationManager.CreateIPAPIMTestingUserState(SelectedIPAInstrument!, SelectedBandName!);
				}
				if (SelectedOption.Type == StateTemplateType.ImportFile)
				{
					var result = AppResources.ConfigurationManager.CreateUserStateFromFile(ImportFilePath!);
					// Import notifications are forwarded whether or not the import succeeded; a
					// failed import leaves userState null, so nothing is exported.
					foreach (var notification in result.Item2.Notifications!)
					{
						AppResources.NotificationManager.AddNotification(notification);
					}
					userState = result.Item2.Success ? result.Item1 : null;
				}

				if (userState != null) {
					var filename = !string.IsNullOrWhiteSpace(filenameRequest) ? filenameRequest : StateTitle!.Trim();
					var stateFile = Path.Combine(AppResources.StatesDirectory!, filename) + ".ivs";
					// On a name clash, the trimmed title is appended. For example, request "Run"
					// with title "Lab" and an existing Run.ivs produces Run_Lab.ivs.
					if (File.Exists(stateFile)) {
						stateFile = Path.Combine(AppResources.StatesDirectory!, $"{filename}_{StateTitle!.Trim()}") + ".ivs";
					}
					AppResources.ConfigurationManager.ExportSQLiteUserState(userState, stateFile);
					return Path.GetFileName(stateFile);
				}
			}
			catch (FileNotFoundException)
			{
				AppResources.NotificationManager.AddNotification(new Notification(NotificationType.Error,
					Strings.T("StateManager_UserStateTitle_Error"),
					Strings.T("StateManager_FileNotFound_Error")));
			}
			catch (InvalidDataException)
			{
				AppResources.NotificationManager.AddNotification(new Notification(NotificationType.Error,
					Strings.T("StateManager_UserStateTitle_Error"),
					Strings.T("StateManager_FileNotValid_Error")));
			}
			catch (Exception ex)
			{
				AppResources.NotificationManager.AddSystemExceptonNotification(ex);
			}

			// Reached after any exception or a null userState. If the application has no current
			// user state, a blank one is made so it still has a state to open.
			if (AppResources.ConfigurationManager.UserState == null)
			{
				return CreateBlankState();
			}

			return null;
		}

		/// <summary>
		/// Exports a fresh blank user state under the trimmed StateTitle, without the existing-file
		/// check that AddStateFromOptions does; returns the file name, or null after reporting an
		/// exception.
		/// </summary>
		public string? CreateBlankState()
		{
			try
			{
				var userState = AppResources.ConfigurationManager.CreateBlankUserState();
				var stateFile = Path.Combine(AppResources.StatesDirectory!, StateTitle!.Trim()) + ".ivs";
				AppResources.ConfigurationManager.ExportSQLiteUserState(userState, stateFile);
				return Path.GetFileName(stateFile);
			}
			catch (Exception ex)
			{
				AppResources.NotificationManager.AddSystemExceptonNotification(ex);
				return null;
			}
		}

		/// <summary>
		/// One quickstart entry as shown to the user; Type links it to a creation branch.
		/// </summary>
		public class StateCreationOption
		{
			public string? Title { get; set; }
			public string? Description { get; set; }
			public StateTemplateType Type { get; set; }
		}
	}
}
