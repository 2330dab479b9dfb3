/*
 * Wraps a SignRequest for display in the list, showing "—" for an unset date and a short uppercase
 * code.
 */
using EImzaClient.Models;

namespace EImzaClient
{
    public class BelgeListeItem
    {
        public SignRequest Request { get; }
        public string Description => Request.Description;
        public string CreatedAtFormatted => Request.CreatedAt == default ? "—"
            : Request.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        /// <summary>
        /// Ids of 8 or more characters lose their dashes and keep the first 8 characters in
        /// uppercase, e.g. "ab12cd34-ef56" becomes "AB12CD34".
        /// </summary>
        public string IslemKodu => Request.RequestId.Length < 8
            ? Request.RequestId : Request.RequestId.Replace("-","").Substring(0,8).ToUpper();
        public BelgeListeItem(SignRequest request) { Request = request; }
    }
}
