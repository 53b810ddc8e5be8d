using Newtonsoft.Json;

namespace ValleMex.Toasters
{
    /// <summary>
    /// Tells the user that the driver's files were put in a folder on the desktop
    /// (toasters\updatefromfolder.html, model UpdateFromFolderModel). Any button closes it.
    /// </summary>
    internal class UpdateDriverFromFolder : BaseToaster
    {
        public class ModelData
        {
            public string DeviceName;
        }

        public UpdateDriverFromFolder(ModelData data)
            : base(Toasters.UpdateDriverFromFolder, 300, 250)
        {
            JsonData = JsonConvert.SerializeObject(data);
            ObjectName = "UpdateFromFolderModel";
        }

        protected override void ButtonClicked(int button, string jsonData)
        {
            Hide();
        }
    }
}
