/*
 * Builds the signature section of a workflow form. It holds a hidden caption and image for an
 * existing signature, an offline notice, a sign button and, when saving is allowed, a save button
 * whose presence and style follow the signature setting for the current workflow type. SetBinding
 * resets these and, when signing is possible and the asset is delivered, checkpointed or an asset,
 * calls LoadSignImage. That method tries a stored signature, then a server path from the asset's
 * events, then the asset fetched from the server, and loads any image found on a background task
 * before showing it on the main thread.
 */
using System;
using System.Threading.Tasks;

using FensaZo.Shared.BL;
using Xamarin.Forms;
using Enums = FensaZo.Shared.BL.Enums;
using Resx = FensaZo.Shared.Localization.Resx;

namespace FensaZo.Shared.UI
{
	internal sealed class FormItemSignatureView : FormItemBase
	{
		#region Fields

		readonly PbButton buttonSign;
		readonly PbButton buttonSaveWithoutSignature;
		readonly Label offlineMessage;
		readonly Label label;
		readonly Image signatureImage;

		/// <summary>
		/// Copied from settings once, at construction. SetBinding repeats the constructor's test
		/// against these copies, so both agree on whether a sign button exists.
		/// </summary>
		readonly string signatureDeliveryValue;
		readonly string signatureCheckpointValue;
		readonly string signatureAssetValue;

		#endregion Fields

		#region Constructors

		public FormItemSignatureView(MobileSignature layoutField, WorkflowViewModel vm) : base(layoutField, vm)
		{
			label = GetLabel();
			label.IsVisible = false;
			view.Children.Add(label);

			signatureImage = new Image
			{
				HeightRequest = 100,
				IsVisible = false
			};
			view.Children.Add(signatureImage);

			offlineMessage = new Label
			{
				Text = Resx.TextResources.form_signature_offline,
				IsVisible = false
			};

			view.Children.Add(offlineMessage);

			#region Button Sign Now

			signatureDeliveryValue = g.Settings.SignatureDeliveryValue;
			signatureCheckpointValue = g.Settings.SignatureCheckpointValue;
			signatureAssetValue = g.Settings.SignatureAssetValue;

			// The sign button is created unless all three settings rule signing out. For example,
			// delivery save_only, checkpoint signature_optional and asset save_only still create
			// it. When it is not created, buttonSign stays null, and every sign-button method
			// checks for that.
			if (signatureDeliveryValue != "save_only" || signatureCheckpointValue != "no_signature" || signatureAssetValue != "save_only")
			{
				buttonSign = new PbButton
				{
					AutomationId = "buttonFormSign",
					Text = Resx.TextResources.form_btn_sign,
					Style = (Style)Application.Current.Resources["formButtonStyle"],
				};

				buttonSign.Command = vm.SignCommand;
				// Starts hidden; SetSignButtonVisible decides when it appears.
				buttonSign.IsVisible = false;

				view.Children.Add(buttonSign);
			}

			#endregion Button Sign Now
			#region Button Delivery Offline POD

			// Save buttons are offered only when the form state allows saving.
			if (vm.CurrentFormState == FormState.AllowSave)
			{
				// A delivery that requires a signature gets no save button. An optional signature
				// gets a secondary "save without signature" button unless multiple proof of
				// delivery is on. save_only gets a primary Save button. Any other value adds
				// nothing, which addButton tracks.
				if (signatureDeliveryValue != "signature_required" && g.CurrentWorkFlowType == WorkFlowType.Delivery)
				{
					bool addButton = false;

					if (signatureDeliveryValue == "signature_optional" && !g.Settings.IsMultipleProofDelivery)
					{
						#region Save without signature
						buttonSaveWithoutSignature = new PbButton()
						{
							AutomationId = "buttonFormSaveWithoutSignature",
							Text = Resx.TextResources.form_btn_save_without_signature,
							Style = (Style)Application.Current.Resources["formSecondaryButtonStyle"],
						};

						addButton = true;
						#endregion
					}
					else if (signatureDeliveryValue == "save_only")
					{
						#region Save
						buttonSaveWithoutSignature = new PbButton()
						{
							AutomationId = "buttonFormSave",
							Text = Resx.TextResources.action_bar_save,
							Style = (Style)Application.Current.Resources["formButtonStyle"],
						};

						addButton = true;
						#endregion
					}

					if (addButton)
					{
						buttonSaveWithoutSignature.Command = vm.SaveCommand;

						view.Children.Add(buttonSaveWithoutSignature);
					}
				}

				#region Check Point Offline

				// Each of the three branches tests a different workflow type, so at most one of
				// them adds a save button.
				if (g.CurrentWorkFlowType == WorkFlowType.Checkpoint)
				{
					if (signatureCheckpointValue == "signature_optional")
					{
						buttonSaveWithoutSignature = new PbButton()
						{
							AutomationId = "buttonFormSaveWithoutSignature",
							Text = Resx.TextResources.form_btn_save_without_signature,
							Style = (Style)Application.Current.Resources["formSecondaryButtonStyle"],
						};

						buttonSaveWithoutSignature.Command = vm.SaveCommand;

						view.Children.Add(buttonSaveWithoutSignature);
					}
				}

				#endregion Check Point Offline

				#region Iventory Offline

				if (g.CurrentWorkFlowType == WorkFlowType.Asset)
				{
					if (signatureAssetValue == "signature_optional")
					{
						buttonSaveWithoutSignature = new PbButton()
						{
							AutomationId = "buttonFormSaveWithoutSignature",
							Text = Resx.TextResources.form_btn_save_without_signature,
							Style = (Style)Application.Current.Resources["formSecondaryButtonStyle"],
						};

						buttonSaveWithoutSignature.Command = vm.SaveCommand;

						view.Children.Add(buttonSaveWithoutSignature);
					}
				}

				#endregion Iventory Offline
			}

			#endregion Button Delivery Offline POD

			SetBinding();

		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// Hides the notice, caption and image first, so each load starts blank; only the loading
		/// code shows them again.
		/// </summary>
		public override void SetBinding()
		{
			offlineMessage.IsVisible = false;
			label.IsVisible = false;
			signatureImage.IsVisible = false;

			// This test matches the check in the constructor.
			if (signatureDeliveryValue != "save_only" || signatureCheckpointValue != "no_signature" || signatureAssetValue != "save_only")
			{
				// The text goes back to the plain sign text and changes to the new-signature text
				// only after an image is shown.
				SetSignButtonText(Resx.TextResources.form_btn_sign);

				if (vm.asset.IsDelivered || vm.asset.IsCheckpointed || vm.asset.IsAsset)
				{
					LoadSignImage();
				}
			}
		}

		public void SetValue(object value)
		{
			// Only null is acted on: it clears the shown signature and restores the sign text on
			// the main thread. Any other value is ignored here.
			if (value == null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					label.Text = null;

					signatureImage.IsVisible = false;

					SetSignButtonText(Resx.TextResources.form_btn_sign);
				});
			}
		}

		public override void SetFocus()
		{
			// buttonSign is null when the settings rule out signing, and then there is nothing to
			// focus.
			if (buttonSign != null)
			{
				buttonSign.Focus();
			}
		}

		public override void SetIsValid(bool isValid)
		{
			IsValid = isValid;
		}

		public override void SetIsEnabled(bool isEnabled)
		{
			IsEnabled = isEnabled;
			if (buttonSign != null)
			{
				buttonSign.IsEnabled = isEnabled;
			}
		}

		public void SetSignButtonVisible(bool isVisible)
		{
			if (buttonSign != null)
			{
				buttonSign.IsVisible = isVisible;
			}
		}

		public void SetSignButtonText(string text)
		{
			if (buttonSign != null)
			{
				buttonSign.Text = text;
			}
		}

		public void LoadSignImage()
		{
			string pathOnServer = null;

			ImageItem signature = AssetManager.GetAssetSignature(vm.asset.AssetID);
			if (signature == null)
			{
				// With no stored signature, this falls back to a path recorded in the asset's
				// events.
				pathOnServer = AssetManager.GetSignaturePathFromEvents(vm.asset);
			}
			else
			{
				// A stored signature is dropped when Util.IsOlderThanSeconds reports it outdated
				// against the asset's modification time with a 60-second threshold; both
				// ModifiedAt values must be set. pathOnServer then stays null, so the server fetch
				// below becomes the source.
				bool isOutDated = Util.IsOlderThanSeconds(vm.asset.ModifiedAt.Value, signature.ModifiedAt.Value, 60);
				if (isOutDated)
				{
					signature = null;
				}
			}

			if (signature != null)
				vm.asset.SignatureImageID = signature.ID;

			if (signature != null || pathOnServer != null)
			{
				// The task returned by StartNew with an async lambda is not awaited, so loading
				// runs in the background and this method returns at once.
				Task.Factory.StartNew(async () =>
				{
					await LoadSignImage(view, pathOnServer, signature);
				});
			}
			else if (vm.asset.OldStatusID == (int)Enums.AssetStatus.Damaged && !vm.IsConnectedToNetwork())
			{
				// With nothing to load, a damaged asset viewed offline shows the offline notice
				// instead.
				offlineMessage.IsVisible = true;
			}

			// The asset is fetched from the server only when nothing was found locally, the asset
			// is on the server and the device is online. Every other case, including a found
			// signature or path, goes to CheckProofOfDeliveryRequiredSetting.
			if (signature == null && pathOnServer == null && vm.asset.IsOnServer && vm.IsConnectedToNetwork())
			{
				Task.Factory.StartNew(async () =>
				{
					var assetOnServer = await ServiceClient.GetAsset(vm.asset.AssetID);
					// If the server copy is null or not on the server, this path loads nothing and
					// makes no proof-of-delivery check.
					if (assetOnServer != null && assetOnServer.IsOnServer)
					{
						pathOnServer = AssetManager.GetSignaturePathFromEvents(assetOnServer);
						await LoadSignImage(view, pathOnServer, signature);
					}
				});
			}
			else
			{
				vm.CheckProofOfDeliveryRequiredSetting();
			}
		}

		private async Task LoadSignImage(View v, string pathOnServer, ImageItem signature)
		{
			// Nothing is shown when the asset's status no longer matches oldAsset's status.
			if (vm.asset.StatusID != vm.oldAsset.StatusID) { return; }

			byte[] imageBytes = null;
			// Stored bytes take priority over the server path. Downloaded bytes are saved as the
			// asset's signature so a later load finds them locally.
			if (signature != null && signature.ImageBytes != null)
			{
				imageBytes = signature.ImageBytes;
			}
			else if (pathOnServer != null)
			{
				imageBytes = await ServiceClient.GetImageBytesFromUrl(pathOnServer);
				if (imageBytes != null)
					await AssetManager.SaveAssetSignatureAsync(vm.asset, imageBytes, null, pathOnServer);
			}
			// When neither source gives bytes, this ends in the same proof-of-delivery check the
			// caller makes when nothing is found.
			if (imageBytes == null)
			{
				vm.CheckProofOfDeliveryRequiredSetting();
				return;
			}

			ImageSource image = Util.GetImageSourceFromBytes(imageBytes);

			// This runs on a background task, so the control updates are sent to the main thread.
			Device.BeginInvokeOnMainThread(() =>
			{
				signatureImage.Source = image;
				signatureImage.IsVisible = true;
				label.IsVisible = true;
				SetSignButtonText(Resx.TextResources.form_btn_new_signature);
			});
		}

		#endregion Methods
	}
}
