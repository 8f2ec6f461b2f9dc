using MELSARIX.ExamApp.Mobile.Context.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace MELSARIX.ExamApp.Mobile.Context.Models
{
    /// <summary>
    /// Information sur le protocole
    /// </summary>
    public class Protocol
    {
        /// <summary>
        /// A fresh key per instance. EF and Json.NET replace it through the setter when loading
        /// existing entries.
        /// </summary>
        public Protocol()
        {
            ProtocolID = Guid.NewGuid();
        }

        [Key]
        public Guid ProtocolID { get; set; }

        /// <summary>
        /// Identifiant de l'examen
        /// </summary>
        [Required]
        [MaxLength(6)]
        [Column(TypeName = "char(6)")]
        public string ExamID { get; set; }

        /// <summary>
        /// Date du protocole
        /// </summary>
        public DateTime ProtocolDate { get; set; }

        /// <summary>
        /// Message du protocole
        /// </summary>
        [MaxLength(8000)]
        public string Message { get; set; }

        /// <summary>
        /// DatabaseContext sets no default for this state ID, unlike the exam and candidate state
        /// IDs.
        /// </summary>
        [Required]
        public int ProtocolStateID { get; set; }

        /// <summary>
        /// Numéro de l'épreuve durant la séance (07, 08...)
        /// </summary>
        [MaxLength(2)]
        [Column(TypeName = "char(2)")]
        public string ExamModuleID { get; set; }

        /// <summary>
        /// Numéro de l'épreuve durant la séance (07, 08...)
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public Module ExamModule
        {
            get
            {
                // A null or empty column reads as Module.None.
                if (string.IsNullOrEmpty(ExamModuleID))
                {
                    return Module.None;
                }
                // int.Parse throws FormatException if the column holds non-digits. Any parsed
                // number is cast, even one Module does not name.
                return (Module)int.Parse(this.ExamModuleID);
            }

            set
            {
                if (value == Module.None)
                {
                    // None is stored as null, so reading it back yields None again.
                    ExamModuleID = null;
                }
                else
                {
                    // Pads to two digits, so 7 gives "07". A value of 100 or more gives three
                    // characters, which exceeds the char(2) column.
                    ExamModuleID = ((int)value).ToString("00");
                }
            }
        }
        [NotMapped]
        public ProtocolState ProtocolState => (ProtocolState)ProtocolStateID;

        /// <summary>
        /// Nom du fichier audio
        /// </summary>
        [MaxLength(255)]
        public string FileName { get; set; }

        /// <summary>
        /// Le nom de l'utilisateur qui a créé cette entrée de protocole
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string Username { get; set; }
    }
}
