/*
 * Keeps local asset records, their images and their history rows in step with the device database
 * and with the in-memory current asset group, going through DataManager and LocalDatabase for
 * storage. New assets get negative temporary IDs from AssignTempID, and once the server assigns
 * real IDs, ReplaceAssetID and ReplaceTempAssetIDs rewrite the asset, its TempAsset rows, its
 * images and the current group. ReplaceTempContactIDs does the same for contact references.
 * SaveAssetForUpload decides whether a change needs a TempAsset history row, then flags the asset
 * for sync and saves it. Images saved while not on the server are marked sync-pending, and
 * DeleteOldAssets and DeleteOldImages prune rows that are old and no longer pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaZo.Shared.BL
{
	public static class AssetManager
	{
		/// <summary>
		/// Shorthand for the shared Data singleton; each use reads Data.Instance at call time, so
		/// the members below see whatever state it holds then.
		/// </summary>
		public static Data g => Data.Instance;

		/// <summary>
		/// The ID is the negated NextUniqueID, so a value of 42 yields -42; it is written onto the
		/// asset and also returned to the caller.
		/// </summary>
		public static int AssignTempID(Asset asset)
		{
			int tempID = -g.NextUniqueID;
			asset.AssetID = tempID;
			return tempID;
		}

		/// <summary>
		/// Looks up one asset by tracking number and collection type in the database and, if one is
		/// found, attaches its non-deleted Image-type items; returns null when nothing matches.
		/// </summary>
		public static Asset GetAsset(string trackingNumber, CollectionType type)
		{
			// The tracking number comparison in the query ignores case.
			trackingNumber = trackingNumber.Replace("'", "''");

			// The two ? placeholders are bound in order from args below, and the enum is passed as
			// its int value to compare with the stored column.
			string filter = "TrackingNumber=? collate nocase and Type=?";
			object[] args = new object[] { trackingNumber, (int)type };

			// Only the first row is used, and the ?. turns a null list into a null asset rather
			// than an exception.
			List<Asset> assetList = DataManager.GetAssetsByFilterSort(filter, args, null, null, 1);
			Asset asset = assetList?.FirstOrDefault();

			if (asset != null)
			{
				// GetImages leaves out rows with IsDeleted set, so images soft-deleted through
				// DeleteAssetImage but not yet synced are not attached.
				List<ImageItem> imageItems = GetImages(ImageItemType.Image, asset.AssetID);
				asset.ImageItems = imageItems;
			}

			return asset;
		}

		/// <summary>
		/// Searches only the in-memory current group, not the database. Returns null when no group
		/// is loaded or no member with a non-null tracking number matches both number and type;
		/// Find returns the first match if several qualify.
		/// </summary>
		public static Asset GetAssetInCurrentGroup(string trackingNumber, CollectionType type)
		{
			Asset asset = null;
			if (g.CurrentAssetGroup != null)
			{
				// The tracking number comparison ignores case.
				asset = g.CurrentAssetGroup.Find(o => o.TrackingNumber != null && o.TrackingNumber.Equals(trackingNumber, StringComparison.OrdinalIgnoreCase) && o.Type == type);

				if (asset != null)
				{
					List<ImageItem> imageItems = GetImages(ImageItemType.Image, asset.AssetID);
					asset.ImageItems = imageItems;
				}
			}
			return asset;
		}

		public static Asset GetAsset(int id)
		{
			Asset asset = DataManager.GetAsset(id);
			return asset;
		}

		/// <summary>
		/// Returns every stored asset with this recipient and type, as a list from DataManager.
		/// </summary>
		public static async Task<List<Asset>> GetAssetByRecipientID(int id, CollectionType type)
		{
			var where = "RecipientID=? and Type=?";
			var args = new object[] { id, (int)type };

			var assets = await DataManager.GetItemsAsync<Asset>(where, args);
			return assets;
		}

		public static string GetCarrierName(int? carrierID)
		{
			// Carriers are loaded on demand: an empty list triggers SyncManager.LoadDataSources
			// before the lookup. An ID with no matching carrier yields null.
			if (Data.Instance.Carriers.Count == 0)
				SyncManager.LoadDataSources();

			var carrierDD = Data.Instance.Carriers.FirstOrDefault(o => o.Value == carrierID);
			return carrierDD == null ? null : carrierDD.DisplayText1;
		}

		public static List<Asset> GetSyncPendingAssets(DateTime? modifiedAfter = null)
		{
			var list = DataManager.GetItemsForUpload<Asset>(modifiedAfter);
			return list;
		}

		public static int GetSyncPendingAssetsCount(DateTime? modifiedAfter = null)
		{
			var count = DataManager.GetItemsCountForUpload<Asset>(modifiedAfter);
			return count;
		}

		// It will be used to check which images were not uploaded
		public static List<ImageItem> GetSyncPendingImages()
		{
			var list = DataManager.GetItemsForUpload<ImageItem>();
			return list;
		}

		// It will be used to check which images of a particular
		// asset were not uploaded
		public static List<ImageItem> GetSyncPendingImages(int assetID)
		{
			var list = DataManager.GetImagesForUpload(assetID);
			return list;
		}

		// Will be used by Sync Manager to get items to upload
		public static List<TempAsset> GetTempAssetsForSync(int? assetID)
		{
			// Returns only this asset's history rows still flagged for upload, ordered by
			// ModifiedAt.
			string filter = "AssetID=? and IsSyncPending=1";
			object[] args = new object[] { assetID };
			string sortCols = "ModifiedAt";

			var list = LocalDatabase.GetItemsByFilterSort<TempAsset>(filter, args, sortCols);
			return list;
		}
		/// <summary>
		/// Builds an unsaved asset of the given type; the tracking number is copied only when the
		/// flag is set, otherwise TrackingNumber keeps its default.
		/// </summary>
		public static Asset CreateNewAsset(string trackingNumber, CollectionType type, bool IsCurrentFieldTrackingNumber)
		{
			var asset = new Asset();
			if (IsCurrentFieldTrackingNumber)
				asset.TrackingNumber = trackingNumber;
			asset.Type = type;
			return asset;
		}

		public static void SaveAsset(Asset asset)
		{
			DataManager.SaveItem<Asset>(asset);
		}

		public static async Task SaveAssets(List<Asset> assets)
		{
			await DataManager.SaveItems(assets);
		}

		public static void DeleteAsset(int id)
		{
			DataManager.DeleteAsset(id);
		}

		// Updates only the sync flag and the status of the asset,
		// leaving the rest of the row as it is.
		public static void UpdateAssetSyncPending(Asset asset)
		{
			string columns = "IsSyncPending=?, StatusID=?";
			string filter = "ID=?";
			// Argument order must follow the placeholders: the two SET values first, then the
			// asset's ID for the WHERE clause.
			object[] args = new object[] { asset.IsSyncPending, asset.StatusID, asset.AssetID };
			DataManager.UpdateItems<Asset>(columns, filter, args);
		}

		public static void DeleteTempAssets(int? assetID)
		{
			// Removes every TempAsset row with this AssetID, whether or not it is still pending
			// upload.
			string filter = string.Format("AssetID={0}", assetID);
			LocalDatabase.DeleteItemsByFilter<TempAsset>(filter);
		}

		/// <summary>
		/// Images already on the server are soft-deleted and flagged so the deletion is uploaded,
		/// while images that never reached the server are removed outright. A null item is ignored.
		/// </summary>
		public static void DeleteAssetImage(ImageItem imageItem)
		{
			if (imageItem != null)
			{
				if (imageItem.IsOnServer)
				{
					imageItem.IsDeleted = true;
					imageItem.IsSyncPending = true;
					DataManager.SaveItem<ImageItem>(imageItem);
				}
				else
				{
					DataManager.DeleteImageItem(imageItem);
				}
			}
		}

		// Deletes assets and temporary assets that were last modified
		// before the configured number of days and are not pending sync
		public static void DeleteOldAssets()
		{
			DateTime startTime = DateTime.Now;
			// The cutoff is local midnight today, converted to UTC, minus SyncAssetDays days; with
			// 30 configured, rows last modified before midnight 30 days ago qualify. ModifiedAt is
			// compared as a raw tick count against compareDate.Ticks.
			DateTime compareDate = DateTime.Now.SetTimeToMidnight().ToUniversalTime().AddDays(-g.Settings.SyncAssetDays);
			string filter = $"ModifiedAt<{compareDate.Ticks} and IsSyncPending=0";

			int deletedCount = DataManager.DeleteAssetsByFilter(filter);
			// The same filter is applied to TempAsset rows, which use the same ModifiedAt and
			// IsSyncPending columns.
			int deletedTempCount = DataManager.DeleteTempAssetsByFilter(filter);

			if (deletedCount > 0 || deletedTempCount > 0)
			{
				Logger.Log(LogSeverity.Verbose, $"Deleted {deletedCount} old Assets");
				Logger.Log(LogSeverity.Verbose, $"Deleted {deletedTempCount} old TempAssets");
				Logger.Track($"DeleteOld.Asset", NameValue.Count(deletedCount));
			}

			// TempAsset rows with AssetID 0 are removed regardless of age or sync state.
			int orphanedCount = DataManager.DeleteTempAssetsByFilter("AssetID=0");
			if (orphanedCount > 0)
				Logger.Track($"Fix.DeleteOrphannedTempAsset", NameValue.Count(orphanedCount));

			Logger.LogTimeTaken(startTime);
		}

		public static void DeleteOldImages()
		{
			DateTime startTime = DateTime.Now;
			DateTime compareDate = DateTime.Now.SetTimeToMidnight().ToUniversalTime().AddDays(-g.Settings.SyncImageDays);
			// Attachment images are excluded, so only other image types older than SyncImageDays
			// and not pending upload are removed.
			string filter = $"ModifiedAt<{compareDate.Ticks} and IsSyncPending=0 and Type<>{(int)ImageItemType.Attachment}";
			int deletedCount = DataManager.DeleteImagesByFilter(filter);
			if (deletedCount > 0)
			{
				Logger.Log(LogSeverity.Verbose, $"Deleted {deletedCount} old Images");
				Logger.Track($"DeleteOld.Image", NameValue.Count(deletedCount));
			}

			Logger.LogTimeTaken(startTime);
		}

		public static int GetCount()
		{
			int count = DataManager.GetCount<Asset>();
			return count;
		}

		public static int GetTempAssetsCount()
		{
			int count = DataManager.GetCount<TempAsset>();
			return count;
		}

		/// <summary>
		/// Removes any group member with the same AssetID first, so the group never holds two
		/// entries for one asset; the given object goes to the end of the list.
		/// </summary>
		public static void AddItemToCurrentGroup(Asset a)
		{
			g.CurrentAssetGroup.RemoveAll(o => o.AssetID == a.AssetID);
			g.CurrentAssetGroup.Add(a);
		}

		/// <summary>
		/// Only layouts with group controls save the group; otherwise nothing happens. Each member
		/// goes through SaveAssetForUpload, so each may get a history row and is flagged for sync.
		/// </summary>
		public static void SaveCurrentGroup()
		{
			if (g.CurrentLayout.HasGroupControls)
			{
				foreach (Asset asset in g.CurrentAssetGroup)
				{
					Logger.Track($"Saving", new NameValue("Status", GetStatusName(asset.StatusID)), new NameValue("TrackingNumber", asset.TrackingNumber));
					SaveAssetForUpload(asset);
				}
			}
		}

		/// <summary>
		/// Each tracking number is followed by ", ", so assets "A1" and "B2" give "A1, B2, ", and
		/// an empty list gives an empty string.
		/// </summary>
		public static string GetTrackingNumbers(List<Asset> assets)
		{
			StringBuilder sb = new StringBuilder();
			foreach (Asset asset in assets)
			{
				sb.Append(asset.TrackingNumber + ", ");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Compares the asset with its stored copy to decide whether a TempAsset history row is
		/// needed, then marks the asset for sync and saves it in every case.
		/// </summary>
		public static void SaveAssetForUpload(Asset a)
		{
			// Starting from a blank asset means an asset with no stored row that is not on the
			// server is compared against default contact and location values.
			Asset oldAsset = new Asset();
			Asset tempOldAsset = AssetManager.GetAsset(a.AssetID);

			if (tempOldAsset != null)
			{
				oldAsset = tempOldAsset;
			}
			else
			{
				// With no stored row but IsOnServer set, the asset is compared with itself, so
				// only the two status checks can trigger a history row.
				if (a.IsOnServer)
				{
					oldAsset = a;
				}
			}

			// A new asset, a status change, a delivery, or a change of the
			// delivered-to contact or location gets a history entry for upload.
			if (!a.IsOnServer ||
				a.StatusID != a.OldStatusID ||
				a.StatusID == 101 ||
				a.DeliveredToID != oldAsset.DeliveredToID ||
				a.LocationID != oldAsset.LocationID)
			{
				// OldStatusID is cleared before AddTempAsset builds the history row from the
				// asset.
				a.OldStatusID = null;
				AddTempAsset(a);
			}

			// MarkForSync runs after the history row is written, and SaveAsset then persists the
			// asset with its sync flag.
			a.MarkForSync();
			SaveAsset(a);
		}

		// Inserts an Asset ActivityLog
		private static TempAsset AddTempAsset(Asset a)
		{
			// The TempAsset is built from the asset's current values and is itself flagged for
			// sync, so it is uploaded separately from the asset.
			TempAsset ta = new TempAsset(a);
			ta.MarkForSync();
			LocalDatabase.SaveItem(ta);

			return ta;
		}

		/// <summary>
		/// Ties the new image to the asset's current ID, which may still be a negative temporary
		/// one that ReplaceTempAssetIDsInImages later rewrites. It starts as not on the server, so
		/// SaveAssetImage flags it pending.
		/// </summary>
		public static ImageItem AddAssetImage(Asset asset, ImageItemType type, byte[] imageBytes, ImageSource picture = null, string imageUrl = null, string caption = null, string destinationField = null)
		{
			bool isOnServer = false;
			int imageHolderId = asset.AssetID;
			ImageItem imageItem = new ImageItem(imageHolderId, type, imageBytes, picture, imageUrl, caption, destinationField, isOnServer);

			SaveAssetImage(imageItem);
			return imageItem;
		}

		// Checks to see there are any images on server that don't exist locally
		// and adds them locally
		public static void ProcessAssetImages(Asset asset)
		{
			// An asset with ID 0 is skipped and its images are left untouched.
			if (asset.AssetID == 0)
			{
				return;
			}

			string filter = $"AssetID=? and Type=?";
			object[] args = new object[] { asset.AssetID, (int)ImageItemType.Image };
			List<ImageItem> existingImages = DataManager.GetItems<ImageItem>(filter, args);

			// Each server URL with no local row of the same ImageURL is added, stamped with the
			// asset's ModifiedAt.
			foreach (string imageUrl in asset.Images)
			{
				ImageItem existingImage = existingImages.Find(o => o.ImageURL == imageUrl);
				if (existingImage == null)
				{
					Logger.Log(LogSeverity.Verbose, "Adding new image " + imageUrl);
					var imageItem = new ImageItem(asset.AssetID, ImageItemType.Image, imageUrl);
					imageItem.ModifiedAt = asset.ModifiedAt;
					DataManager.SaveItem<ImageItem>(imageItem);
				}
				else
				{
					Logger.Log(LogSeverity.Verbose, "Image " + imageUrl + " already in DB");
				}
			}

			// Only images already on the server are pruned; local images still waiting to upload
			// are kept even though their URLs are not in asset.Images.
			foreach (ImageItem imageItem in existingImages)
			{
				if (imageItem.IsOnServer)
				{
					if (!asset.Images.Contains(imageItem.ImageURL))
					{
						Logger.Log(LogSeverity.Verbose, "Image " + imageItem.ImageURL + " does not exist on server. Deleting from DB");
						DataManager.DeleteImageItem(imageItem);
					}
				}
			}
		}

		public static void ProcessAssetImages(List<Asset> assets)
		{
			var startTime = DateTime.Now;
			foreach (Asset a in assets)
			{
				ProcessAssetImages(a);
			}
			Logger.LogTimeTaken(startTime);
		}

		/// <summary>
		/// Saves the signature as an image row and records its ID on the asset; the ID is read
		/// after the save, so it is whatever the save left in ImageItem.ID.
		/// </summary>
		private static int SaveAssetSignature(Asset asset, byte[] imageBytes, ImageSource picture = null, string imageUrl = null)
		{
			ImageItem imageItem = new ImageItem(asset.AssetID, ImageItemType.Signature, imageBytes, picture, imageUrl);
			SaveAssetImage(imageItem);
			asset.SignatureImageID = imageItem.ID;
			return imageItem.ID;
		}

		/// <summary>
		/// Same pattern as the signature, but stores a ProofOfDelivery image and sets
		/// ProofOfDeliveryImageID.
		/// </summary>
		private static int SaveAssetDeliveryImage(Asset asset, byte[] imageBytes, ImageSource picture = null, string imageUrl = null)
		{
			ImageItem imageItem = new ImageItem(asset.AssetID, ImageItemType.ProofOfDelivery, imageBytes, picture, imageUrl);
			SaveAssetImage(imageItem);
			asset.ProofOfDeliveryImageID = imageItem.ID;
			return imageItem.ID;
		}

		public static string GetStatusName(int? statusID)
		{
			var statusDD = g.Statuses.Find(o => o.Value == statusID);
			return statusDD?.DisplayText1;
		}

		/// <summary>
		/// Runs the synchronous save in a task started with Task.Factory.StartNew and returns the
		/// new image ID; the asset is updated from inside that task.
		/// </summary>
		public static async Task<int> SaveAssetSignatureAsync(Asset asset, byte[] imageBytes, ImageSource picture = null, string imageUrl = null)
		{
			return await Task.Factory.StartNew(() =>
			{
				int result = SaveAssetSignature(asset, imageBytes, picture, imageUrl);
				return result;
			});
		}

		public static async Task<int> SaveAssetDeliveryImageAsync(Asset asset, byte[] imageBytes, ImageSource picture = null, string imageUrl = null)
		{
			return await Task.Factory.StartNew(() =>
			{
				int result = SaveAssetDeliveryImage(asset, imageBytes, picture, imageUrl);
				return result;
			});
		}

		/// <summary>
		/// Removes every signature row for the asset, including ones already on the server, without
		/// the soft-delete path that DeleteAssetImage uses.
		/// </summary>
		public static void DeleteAssetSignatures(Asset asset)
		{
			string filter = "AssetID=? and Type=?";
			object[] args = new object[] { asset.AssetID, (int)ImageItemType.Signature };
			DataManager.DeleteItems<ImageItem>(filter, args);
		}

		public static void DeleteAssetDeliveryImage(Asset asset)
		{
			string filter = "AssetID=? and Type=?";
			object[] args = new object[] { asset.AssetID, (int)ImageItemType.ProofOfDelivery };
			DataManager.DeleteItems<ImageItem>(filter, args);
		}

		/// <summary>
		/// Sorting by ID descending makes the row with the highest ID win when several signatures
		/// exist; returns null when there are none.
		/// </summary>
		public static ImageItem GetAssetSignature(int? assetID)
		{
			string filter = "AssetID=? and Type=?";
			object[] args = new object[] { assetID, (int)ImageItemType.Signature };
			var list = LocalDatabase.GetItemsByFilterSort<ImageItem>(filter, args, "ID", "desc");
			var imageItem = list.FirstOrDefault();
			return imageItem;
		}

		public static ImageItem GetAssetDeliveryImage(int? assetID)
		{
			string filter = "AssetID=? and Type=?";
			object[] args = new object[] { assetID, (int)ImageItemType.ProofOfDelivery };
			var list = LocalDatabase.GetItemsByFilterSort<ImageItem>(filter, args, "ID", "desc");
			var imageItem = list.FirstOrDefault();
			return imageItem;
		}

		public static string GetSignaturePathFromEvents(Asset asset)
		{
			string signatureURL = null;
			// Events[0] is treated as the latest event; with no events the result is null.
			if (asset.Events.HasItems())
			{
				Event latestEvent = asset.Events[0];
				signatureURL = latestEvent.SignaturePath;
			}

			return signatureURL;
		}

		public static string GetDeliveryImagePathFromEvents(Asset asset)
		{
			string imageURL = null;
			if (asset.Events.HasItems())
			{
				Event latestEvent = asset.Events[0];
				imageURL = latestEvent.ProofOfDeliveryImage;
			}

			return imageURL;
		}

		/// <summary>
		/// Returns nothing: it writes the first event's ProofOfDeliveryScanId into asset.ScanID,
		/// setting it to null when there are no events.
		/// </summary>
		public static void GetDeliveryScanIdFromEvents(Asset asset)
		{
			string proofOfDeliveryScanId = null;
			if (asset.Events.HasItems())
			{
				Event latestEvent = asset.Events[0];
				proofOfDeliveryScanId = latestEvent.ProofOfDeliveryScanId;
			}

			asset.ScanID = proofOfDeliveryScanId;
		}


		/// <summary>
		/// Images not yet on the server are flagged for upload; ModifiedAt is stamped in UTC on
		/// every save, which is the column DeleteOldImages compares against.
		/// </summary>
		public static void SaveAssetImage(ImageItem imageItem)
		{
			if (!imageItem.IsOnServer)
			{
				imageItem.IsSyncPending = true;
			}
			imageItem.ModifiedAt = DateTime.UtcNow;
			DataManager.SaveItem<ImageItem>(imageItem);
		}

		public static List<ImageItem> GetImages(ImageItemType type, int assetID = 0)
		{
			// With assetID 0 the AssetID clause is omitted, so non-deleted images of that type for
			// all assets come back.
			string filter = $"Type=? and IsDeleted=0";

			// if assetID is not specified bring all images of the given type
			if (assetID != 0)
				filter = $"{filter} and AssetID=?";
			object[] args = new object[] { (int)type, assetID };

			var list = LocalDatabase.GetItemsByFilterSort<ImageItem>(filter, args);
			return list;
		}

		/// <summary>
		/// Returns null when the row is missing or has no bytes; otherwise the bytes are sent as
		/// base64 labelled image/jpeg, with RefID set to the local image ID.
		/// </summary>
		public static ImageUploadItem CreateImageUploadItem(int signatureImageID)
		{
			ImageUploadItem item = null;
			var imageItem = DataManager.GetItem<ImageItem>(signatureImageID);
			if (imageItem != null && imageItem.ImageBytes != null)
			{
				string base64 = Util.BytesToBase64(imageItem.ImageBytes);
				item = new ImageUploadItem();
				item.ContentType = "image/jpeg";
				item.Image = base64;
				item.RefID = imageItem.ID;
			}

			return item;
		}

		/// <summary>
		/// Moves an asset from its temporary ID to the server one by rewriting its ID column; if a
		/// row with newID already exists, the temporary row is deleted instead.
		/// </summary>
		public static void ReplaceAssetID(int oldID, int newID)
		{
			// Check to see if there is already an asset with newID
			Asset existing = DataManager.GetAsset(newID);
			if (existing == null)
			{
				string columns = "ID=?";
				string filter = "ID=?";
				// The first value fills the SET placeholder and the second the WHERE placeholder.
				object[] args = new object[] { newID, oldID };
				DataManager.UpdateItems<Asset>(columns, filter, args);
			}
			else
			{
				// Merge the two assets. Let us delete this one 
				// and will pick ServerID in this one whenever we overwrite the asset info from server
				// after pulling the assets via CloudSync
				DataManager.DeleteAsset(oldID);
			}
		}

		/// <summary>
		/// Re-points TempAsset rows from the temporary ID to the server ID and clears their pending
		/// flag, then does the same in the current group and in images.
		/// </summary>
		public static void ReplaceTempAssetIDs(int tempAssetID, int newAssetID)
		{
			string columns = "AssetID=?, IsSyncPending=0";
			string filter = "AssetID=?";
			object[] args = new object[] { newAssetID, tempAssetID };
			DataManager.UpdateItems<TempAsset>(columns, filter, args);

			ReplaceTempAssetIDsInCurrentAssetGroup(tempAssetID, newAssetID);
			ReplaceTempAssetIDsInImages(tempAssetID, newAssetID);
		}

		private static void ReplaceTempAssetIDsInImages(int tempAssetID, int newAssetID)
		{
			// Clearing IsSyncPending here marks every image of that asset as no longer pending
			// upload.
			string columns = "AssetID=?, IsSyncPending=0";
			string filter = "AssetID=?";
			object[] args = new object[] { newAssetID, tempAssetID };
			DataManager.UpdateItems<ImageItem>(columns, filter, args);
		}

		// Replaces TempID with new Server ID
		public static async Task ReplaceTempContactIDs(int? tempContactID, int? newContactID)
		{
			// Does nothing unless both IDs have values. The in-memory group is updated first, then
			// stored assets, then TempAsset rows.
			if (tempContactID.HasValue && newContactID.HasValue)
			{
				ReplaceTempContactIDsInCurrentAssetGroup(tempContactID, newContactID);

				await ReplaceTempContactIDsInAssets(tempContactID, newContactID);
				await ReplaceTempContactIDsInTempAssets(tempContactID, newContactID);
			}
		}

		private static async Task ReplaceTempContactIDsInAssets(int? tempContactID, int? newContactID)
		{
			// A contact can fill any of three roles, so rows matching any role are loaded and each
			// role is replaced separately; an asset whose sender and recipient are both -5 gets
			// both set to the new ID.
			string filter = "RecipientID=? or SenderID=? or DeliveredToID=?";
			object[] args = new object[] { tempContactID, tempContactID, tempContactID };

			List<Asset> assets = DataManager.GetAssetsByFilterSort(filter, args);
			foreach (Asset a in assets)
			{
				if (a.RecipientID == tempContactID)
					a.RecipientID = newContactID;
				if (a.SenderID == tempContactID)
					a.SenderID = newContactID;
				if (a.DeliveredToID == tempContactID)
					a.DeliveredToID = newContactID;
			}

			// Every loaded asset is written back, even one whose roles were all changed by an
			// earlier match.
			await DataManager.SaveItems<Asset>(assets);
		}

		private static async Task ReplaceTempContactIDsInTempAssets(int? tempContactID, int? newContactID)
		{
			string filter = "RecipientID=? or SenderID=? or DeliveredToID=?";
			object[] args = new object[] { tempContactID, tempContactID, tempContactID };

			List<TempAsset> assets = DataManager.GetTempAssetsByFilterSort(filter, args);
			foreach (TempAsset a in assets)
			{
				if (a.RecipientID == tempContactID)
					a.RecipientID = newContactID;
				if (a.SenderID == tempContactID)
					a.SenderID = newContactID;
				if (a.DeliveredToID == tempContactID)
					a.DeliveredToID = newContactID;
			}

			await DataManager.SaveItems<TempAsset>(assets);
		}

		private static void ReplaceTempContactIDsInCurrentAssetGroup(int? tempContactID, int? newContactID)
		{
			var list = g.CurrentAssetGroup;
			if (list == null)
				return;

			foreach (Asset a in list)
			{
				if (a.RecipientID == tempContactID)
					a.RecipientID = newContactID;

				if (a.SenderID == tempContactID)
					a.SenderID = newContactID;

				if (a.DeliveredToID == tempContactID)
					a.DeliveredToID = newContactID;
			}
		}

		private static void ReplaceTempAssetIDsInCurrentAssetGroup(int? tempAssetID, int newAssetID)
		{
			var list = g.CurrentAssetGroup;
			// Returns early when the current group is null or empty, like the contact version.
			if (list == null || !list.Any())
				return;

			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].AssetID == tempAssetID)
					list[i].AssetID = newAssetID;
			}
		}

		/// <summary>
		/// Checks the recipient, sender and delivered-to contacts of each asset in turn, awaiting
		/// each, so missing contacts are fetched one request at a time.
		/// </summary>
		public static async Task LoadContactsForAssets(List<Asset> assets)
		{
			foreach (Asset a in assets)
			{
				await CheckAndLoadNewContact(a.RecipientID);
				await CheckAndLoadNewContact(a.SenderID);
				await CheckAndLoadNewContact(a.DeliveredToID);
			}
		}

		/// <summary>
		/// Returns true only when the contact was absent locally and the service returned it; a
		/// null ID, a contact already present, or a null from the service all give false.
		/// </summary>
		private static async Task<bool> CheckAndLoadNewContact(int? contactID)
		{
			bool loadedNew = false;

			if (contactID.HasValue)
			{
				Contact c = ContactManager.Find(contactID.Value);
				if (c == null)
				{
					c = await ServiceClient.GetContact(contactID.Value);
					if (c != null)
					{
						await ContactManager.AddContact(c, true, false);
						loadedNew = true;
					}
				}
			}

			return loadedNew;
		}

		public static void SaveAssetAlert(AssetAlert asset)
		{
			DataManager.SaveItem<AssetAlert>(asset);
		}

		public static async Task SaveAssetAlerts(List<AssetAlert> assets)
		{
			await DataManager.SaveItems(assets);
		}

		public static void DeleteAssetAlert(int id)
		{
			DataManager.DeleteAssetAlert(id);
		}

		public static void DeleteAssetAlerts()
		{
			DataManager.DeleteAssetAlerts();
		}

	}
}
