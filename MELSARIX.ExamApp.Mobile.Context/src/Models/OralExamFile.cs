using MELSARIX.ExamApp.Mobile.Context.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Prism.Mvvm;
using Newtonsoft.Json;

namespace MELSARIX.ExamApp.Mobile.Context.Models
{
    /// <summary>
    /// Information sur les fichiers audios
    /// </summary>
    public class OralExamFile : BindableBase
    {
        /// <summary>
        /// Every instance gets a fresh key. Rows read by EF or deserialised JSON replace it through
        /// the setter.
        /// </summary>
        public OralExamFile()
        {
            ID = Guid.NewGuid();
        }

        [Key]
        public Guid ID { get; set; }

        /// <summary>
        /// Identifiant de l'examen
        /// </summary>
        [Required]
        [MaxLength(6)]
        [Column(TypeName = "char(6)")]
        public string ExamID { get; set; }

        /// <summary>
        /// Nom du fichier
        /// </summary>
        [Required]
        [MaxLength(200)]
        public string Filename { get; set; }

        /// <summary>
        /// Le fichier audio en binaire
        /// </summary>
        public byte[] Payload { get; set; }

        /// <summary>
        /// Permet d'identifier l'enregistrement actif (actif = fichier audio disponible)
        /// </summary>
        [MaxLength(128)]
        public string FileHash { get; set; }

        /// <summary>
        /// Permet de savoir si les fragments on été synchronisés avec Azure
        /// </summary>
        public bool FileSynchronized { get; set; }

        /// <summary>
        /// Liste des candidats appartenant à ce fichier audio
        /// </summary>
        public List<Attendee> Attendees { get; set; }

        /// <summary>
        /// La taille en bytes des fragments de l'enregistrement audio concaténés
        /// </summary>
        public long? FragmentsByteSize { get; set; }

        /// <summary>
        /// Duration has no NotMapped attribute, so it is a stored column. Going through SetProperty
        /// lets bound views refresh when the length becomes known.
        /// </summary>
        [NotMapped]
        private int? duration;
        /// <summary>
        /// La durée de l'enregistrement audio en seconds
        /// </summary>
        public int? Duration
        {
            get => duration;
            // SetProperty raises PropertyChanged only when the new value differs from the current
            // one.
            set => SetProperty(ref duration, value);
        }

        /// <summary>
        /// Three states: false means stopped, true means playing and null means unavailable.
        /// </summary>
        [NotMapped]
        // Mettre à null effectue un bind et modifie la couleur du Playbutton vers Gris
        private bool? isPlaying = false;

        /// <summary>
        /// Un enregistrement est en cours de lecture
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public bool? IsPlaying
        {
            get => isPlaying;
            set => SetProperty(ref isPlaying, value);
        }

        /// <summary>
        /// Playback progress in percent, held in memory only and never stored or serialised.
        /// </summary>
        [NotMapped]
        private double elapsedTime;

        /// <summary>
        /// Le temps écoulé en pourcent depuis la lecture l'enregistrement audio
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public double ElapsedTime
        {
            get => elapsedTime;
            set => SetProperty(ref elapsedTime, value);
        }
 
        /// <summary>
        /// Retaillage audio nécessaire
        /// </summary>
        public bool Resync { get; set; }
    }
}
