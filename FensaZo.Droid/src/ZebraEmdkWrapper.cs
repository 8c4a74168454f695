using System;
using System.IO;
using System.Xml;

using Symbol.XamarinEMDK;
using Symbol.XamarinEMDK.Barcode;

namespace FensaZo.Droid
{
    /**
	* Contains all EMDK helper functions
	* and anything related to the EMDK API
	*/
    public class ZebraEmdkWrapper : Java.Lang.Object, EMDKManager.IEMDKListener
    {
        //Declare a variable to store EMDKManager object
        private EMDKManager emdkManager = null;

        //Declare a variable to store ProfileManager object
        private ProfileManager profileManager = null;

        //Declare a variable to hold EMDK profile name
        private String profileName = "bradelinProfile";


        //Declare a variable to hold profile status
        private String tvStatus;




        /// <summary>
        /// The manager arrives asynchronously through OnOpened; the returned results are not
        /// inspected, so a failed request leaves profileManager null and no profile applied.
        /// </summary>
        public ZebraEmdkWrapper(Android.Content.Context appContext)
        {
            EMDKResults results = EMDKManager.GetEMDKManager(appContext, this);
        }


        void EMDKManager.IEMDKListener.OnOpened(EMDKManager emdkManager)
        {
            //This callback will be issued when the EMDK is ready to use.

            //Save a reference to the EMDKManager object.
            this.emdkManager = emdkManager;

            try
            {
                // Getting the profile manager and applying the profile share one try, so any
                // exception from either ends up only as text in tvStatus.
                profileManager = (ProfileManager)emdkManager.GetInstance(EMDKManager.FEATURE_TYPE.Profile);
                ApplyEmdkProfile();
            }
            catch (System.Exception ex)
            {
                tvStatus = "Status: " + "Exception <" + ex.Message + ">";
            }
        }


        /// <summary>
        /// Releases the manager and clears the field so a later OnOpened can store a fresh
        /// instance; profileManager is left as it was.
        /// </summary>
        void EMDKManager.IEMDKListener.OnClosed()
        {
            //This callback will be issued when the EMDK closes unexpectedly.

            //Clean up the objects created by EMDK manager
            if (emdkManager != null)
            {
                emdkManager.Release();
                emdkManager = null;
            }
        }

        private void ApplyEmdkProfile()
        {
            if (profileManager != null)
            {
                // A single empty string is passed as the modify data, so the profile is set by
                // name alone with nothing overridden.
                String[] modifyData = new String[1] { "" };
                EMDKResults results = profileManager.ProcessProfile(profileName, ProfileManager.PROFILE_FLAG.Set, modifyData);

                if (results.StatusCode == EMDKResults.STATUS_CODE.Success)
                {
                    tvStatus = "Status: " + "Profile applied successfully ...";
                }
                else if (results.StatusCode == EMDKResults.STATUS_CODE.CheckXml)
                {
                    //XML parsing/validation failed.
                    //EMDKResults.extended_status will give the status code of XML parsing/validation failure.

                    //Parse XML for failure status code
                    using (var reader = XmlReader.Create(new StringReader(results.StatusString)))
                    {
                        // This header doubles as a sentinel: if no error element was appended, the
                        // text is unchanged and the result is reported as success.
                        string returnMessage = "Status:\n\n";
                        // Only parm-error and characteristic-error elements add text; any other
                        // element in the status XML is skipped.
                        while (reader.Read())
                        {

                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.Name)
                                {
                                    case ("parm-error"):
                                        returnMessage += "Parm Error:\n";
                                        returnMessage += reader.GetAttribute("name") + " - ";
                                        returnMessage += reader.GetAttribute("desc") + "\n\n";
                                        break;
                                    case ("characteristic-error"):
                                        returnMessage += "characteristic Error:\n";
                                        returnMessage += reader.GetAttribute("type") + " - ";
                                        returnMessage += reader.GetAttribute("desc") + "\n\n";
                                        break;

                                }
                            }

                        }

                        // CheckXml with no recognised error element is still treated as a
                        // successful apply.
                        if (returnMessage == "Status:\n\n")
                        {
                            tvStatus = "Status: " + "Profile applied successfully ...";
                        }
                        else
                        {
                            tvStatus = returnMessage;
                        }
                    }
                }
                else
                {
                    tvStatus = "Status: " + "Profile initialization failed ... " + results.StatusCode?.ToString();
                }
            }
            else
            {
                tvStatus = "Status: " + "profileManager is null ...";
            }
        }


    }
}
