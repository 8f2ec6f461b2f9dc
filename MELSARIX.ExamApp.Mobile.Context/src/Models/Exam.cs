using MELSARIX.ExamApp.Mobile.Context.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace MELSARIX.ExamApp.Mobile.Context.Models
{
    /// <summary>
    /// Informations sur l'examen
    /// </summary>
    public class Exam
    {
        /// <summary>
        /// Identifiant de l'examen
        /// </summary>
        [Key]
        [MaxLength(6)]
        [Column(TypeName = "char(6)")]
        public string ExamID { get; set; }

        /// <summary>
        /// Numéro de session de l'examen
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string Number { get; set; }

        /// <summary>
        /// Type de l'examen
        /// </summary>
        [Required]
        [MaxLength(100)]
        public string ExamType { get; set; }

        /// <summary>
        /// Niveau de langue de l'examen
        /// </summary>
        [Required]
        [MaxLength(5)]
        public string LanguageLevel { get; set; }

        /// <summary>
        /// Langue des items (en, fr ...)
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string LanguageExamKit { get; set; }

        /// <summary>
        /// Validité des items (Individual, Collective ...)
        /// </summary>
        [MaxLength(20)]
        public string ValueExamKit { get; set; }

        /// <summary>
        /// Date de l'examen
        /// </summary>
        [Required]
        public DateTime Date { get; set; }

        /// <summary>
        /// Date jusqu'à laquelle l'examen peut être importé
        /// </summary>
        [Required]
        public DateTime AccessDate { get; set; }

        /// <summary>
        /// Lieu de l'examen court
        /// </summary>
        [Required]
        [MaxLength(200)]
        public string LocationShort { get; set; }

        /// <summary>
        /// Lieu de l'examen long
        /// </summary>
        [Required]
        [MaxLength(2000)]
        public string Location { get; set; }
        
        /// <summary>
        /// Téléphone d'urgence pendant l'examen
        /// </summary>
        [Required]
        [MaxLength(20)]
        public string EmergencyPhoneNumber { get; set; }

        /// <summary>
        /// Nom du premier examinateur
        /// </summary>
        [MaxLength(200)]
        public string Examiner1Name { get; set; }

        /// <summary>
        /// Numéro de l'examinateur 1
        /// </summary>
        [MaxLength(10)]
        public string Examiner1Number { get; set; }

        /// <summary>
        /// Téléphone de l'examinateur 1
        /// </summary>
        [MaxLength(20)]
        public string Examiner1PhoneNumber { get; set; }

        /// <summary>
        /// Email de l'examinateur 1
        /// </summary>
        [MaxLength(20)]
        public string Examiner1Email { get; set; }
        
        /// <summary>
        /// Nom du deuxième examinateur
        /// </summary>
        [MaxLength(200)]
        public string Examiner2Name { get; set; }

        /// <summary>
        /// Numéro de l'examinateur 2
        /// </summary>
        [MaxLength(10)]
        public string Examiner2Number { get; set; }

        /// <summary>
        /// Téléphone de l'examinateur 2
        /// </summary>
        [MaxLength(20)]
        public string Examiner2PhoneNumber { get; set; }

        /// <summary>
        /// Email de l'examinateur 2
        /// </summary>
        [MaxLength(20)]
        public string Examiner2Email { get; set; }

        /// <summary>
        /// Jury externe
        /// </summary>
        public bool Examiner2External { get; set; }
        
        /// <summary>
        /// Fichier de l'audio de la compréhension orale
        /// </summary>
        public byte[] ListeningComprehensionFile { get; set; }

        /// <summary>
        /// Le nom principal d'utilisateur pour se connecter à Microsoft Teams
        /// </summary>
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// Le sceau du logo du site
        /// </summary>
        public string Seal { get; set; }

        /// <summary>
        /// Stored as a plain int with a database default of 0 from DatabaseContext. Nothing checks
        /// that the value belongs to ExamState.
        /// </summary>
        [Required]
        public int ExamStateID { get; set; }

        /// <summary>
        /// Derived on each read by a direct cast, so a stored number with no ExamState member still
        /// yields a value instead of failing. It is not JsonIgnore, so Json.NET writes it next to
        /// ExamStateID, unlike Attendee.PresenceState.
        /// </summary>
        [NotMapped]
        public ExamState ExamState => (ExamState) ExamStateID;

        /// <summary>
        /// Date de synchronisation de l'examen du jour
        /// </summary>
        public DateTime? ExamSynchronized { get; set; }

        /// <summary>
        /// Nombre de fois que l'enregistrement de l'examen a été joué ou stoppé
        /// </summary>
        [Required]
        [JsonIgnore]
        public int PlayedCount { get; set; }

        /// <summary>
        /// Liste des candidats
        /// </summary>
        public List<Attendee> Attendees { get; set; } = new List<Attendee>();

        /// <summary>
        /// Liste des entrées du protocole
        /// </summary>
        public List<Protocol> ProtocolEntries { get; set; } = new List<Protocol>();

        /// <summary>
        /// Liste des fichiers audios de l'examen
        /// </summary>
        public List<OralExamFile> OralExamFiles { get; set; } = new List<OralExamFile>();

        /// <summary>
        /// Date jusqu'à laquelle l'examen est accessible en modification (non celui actif)
        /// </summary>
        public DateTime AccessUntil { get; set; } = new DateTime(2021, 01, 01); // Date basse pour valeur par defaut
    }
}
