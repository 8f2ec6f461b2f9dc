using MELSARIX.ExamApp.Mobile.Context.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace MELSARIX.ExamApp.Mobile.Context.Models
{
    /// <summary>
    /// Informations du candidat
    /// </summary>
    public class Attendee
    {
        /// <summary>
        /// ExamID links the candidate to Exam.ExamID (char(6)). OralExamFileID stays null until the
        /// candidate is attached to a recording.
        /// </summary>
        public Attendee()
        {
            // Each new instance gets its own key. Loading an existing row through EF or Json.NET
            // overwrites it through the setter.
            AttendeeID = Guid.NewGuid();
        }
        /// <summary>
        /// Identifiant du candidat
        /// </summary>
        [Key]
        public Guid AttendeeID { get; set; }

        /// <summary>
        /// Identifiant de l'examen
        /// </summary>
        [Required]
        [MaxLength(6)]
        [Column(TypeName = "char(6)")]
        public string ExamID { get; set; }

        /// <summary>
        /// Numéro d'inscription du candidat
        /// </summary>
        [MaxLength(11)]
        public string AttendeeNumber { get; set; }

        /// <summary>
        /// Le candidat a été confirmé par l'utilisateur durant l'examen
        /// Ne sert que pour l'UI :
        /// L'entré du candidat est grissée tant qu'il n'a pas été confirmé
        /// C'est seulement au cours de l'examen que la propriété est utilisée
        /// En début d'examen, la propriété est reset à false et tous les candidats sont grissés
        /// Une fois confirmé, la propriété n'est plus modifiée jusqu'au prochain examen
        /// </summary>
        public bool IsConfirmed { get; set; }

        /// <summary>
        /// Prénom(s) du candidat
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string GivenName { get; set; }

        /// <summary>
        /// Nom de famille du candidat
        /// </summary>
        [Required]
        [MaxLength(150)]
        public string Name { get; set; }

        /// <summary>
        /// Date de naissance du candidat
        /// </summary>
        [Required]
        public DateTime DateOfBirth { get; set; }

        /// <summary>
        /// Nationalité du candidat
        /// </summary>
        [MaxLength(100)]
        public string Nationality { get; set; }

        /// <summary>
        /// Numéro de sécurité sociale du candidat
        /// </summary>
        [MaxLength(10)]
        public string SocialSecurityNumber { get; set; }

        /// <summary>
        /// Statut du candidat
        /// </summary>
        [Required]
        [JsonProperty("PresenceState")]
        public int PresenceStateID { get; set; }

        /// <summary>
        /// Statut du candidat
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public PresenceState PresenceState => (PresenceState) PresenceStateID;

        /// <summary>
        /// Identifiant du fichier audio
        /// </summary>
        public Guid? OralExamFileID { get; set; }
    }
}
