/*
 * Flat record of one student enrollment. It holds the period and placement (Year, Term, Class,
 * Stream), student fields under the s prefix, and earlier schooling in the Pri, Sec, Uce and
 * Alevel groups. It also has three contact groups under the f, m and g prefixes, health notes,
 * activities and subject choices. Every value is its own property on one class, with no navigation
 * properties. Only Id is keyed, no field is marked Required, and most strings carry a MaxLength
 * limit.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DalmeTor.Models.Information
{
    public class StdEnrollment
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// ScIN and Date are nullable, so an enrollment can exist without them.
        /// </summary>
        public int? ScIN { get; set; }
        public DateTime? Date { get; set; }

        /// <summary>
        /// Year, Term, Class and Stream are free text of up to 100 characters each; nothing here
        /// checks them against other tables.
        /// </summary>
        [MaxLength(100)] public string Year { get; set; }
        [MaxLength(100)] public string Term { get; set; }
        [MaxLength(100)] public string Class { get; set; }
        [MaxLength(100)] public string Stream { get; set; }

        /// <summary>
        /// The student fields carry the s prefix. Names, district and religion allow 100
        /// characters, gender allows 20, and sLIN and sNIN allow 50.
        /// </summary>
        [MaxLength(100)] public string sFirstName { get; set; }
        [MaxLength(100)] public string sLastName { get; set; }
        [MaxLength(100)] public string sOtherName { get; set; }
        [MaxLength(20)] public string sGender { get; set; }
        public DateTime? sDateofBirth { get; set; }
        [MaxLength(100)] public string sHomeDistrict { get; set; }
        [MaxLength(100)] public string sReligion { get; set; }
        /// <summary>
        /// Has no MaxLength, so the address text is unbounded, as are Structure and PriResults.
        /// </summary>
        public string sAddress { get; set; }
        [MaxLength(100)] public string House { get; set; }
        [MaxLength(50)] public string sLIN { get; set; }
        [MaxLength(50)] public string sNIN { get; set; }
        [MaxLength(50)] public string PaymentCode { get; set; }
        public string Structure { get; set; }
        /// <summary>
        /// Status and Transition are free text of up to 50 characters, and no allowed values are
        /// listed here.
        /// </summary>
        [MaxLength(50)] public string Status { get; set; }

        [MaxLength(50)] public string Transition { get; set; }

        /// <summary>
        /// The Pri and Uce groups share school, index number and year, with Aggregates or Points
        /// kept as a string of up to 50 characters.
        /// </summary>
        [MaxLength(150)] public string PriSchool { get; set; }
        [MaxLength(50)] public string PriIndexNumber { get; set; }
        [MaxLength(20)] public string PriYear { get; set; }
        [MaxLength(50)] public string PriAggregates { get; set; }
        public string PriResults { get; set; }

        /// <summary>
        /// The Sec and Alevel groups have the same shape: school, year, term, class and a reason of
        /// up to 255 characters.
        /// </summary>
        [MaxLength(150)] public string SecSchool { get; set; }
        [MaxLength(20)] public string SecYear { get; set; }
        [MaxLength(50)] public string SecTerm { get; set; }
        [MaxLength(50)] public string SecClass { get; set; }
        [MaxLength(255)] public string SecReason { get; set; }

        [MaxLength(150)] public string UceSchool { get; set; }
        [MaxLength(50)] public string UceIndexNumber { get; set; }
        [MaxLength(20)] public string UceYear { get; set; }
        [MaxLength(50)] public string UcePoints { get; set; }

        [MaxLength(150)] public string AlevelSchool { get; set; }
        [MaxLength(20)] public string AlevelYear { get; set; }
        [MaxLength(50)] public string AlevelTerm { get; set; }
        [MaxLength(50)] public string AlevelClass { get; set; }
        [MaxLength(255)] public string AlevelReason { get; set; }

        /// <summary>
        /// The f, m and g groups repeat one field set with matching lengths, except that g has no
        /// LifeStatus and only f has a photo path.
        /// </summary>
        [MaxLength(50)] public string fNIN { get; set; }
        [MaxLength(50)] public string fScIN { get; set; }
        [MaxLength(100)] public string fFirstName { get; set; }
        [MaxLength(100)] public string fLastName { get; set; }
        [MaxLength(100)] public string fOtherName { get; set; }
        [MaxLength(50)] public string fTelephone { get; set; }
        [MaxLength(20)] public string fLifeStatus { get; set; }
        [MaxLength(50)] public string fRelationship { get; set; }
        [MaxLength(50)] public string fReligion { get; set; }
        public string fAddress { get; set; }
        [MaxLength(150)] public string fPlaceOfWork { get; set; }
        [MaxLength(100)] public string fOccupation { get; set; }
        [MaxLength(100)] public string fEmail { get; set; }
        /// <summary>
        /// fFeesPayer, mFeesPayer and gFeesPayer are independent 20-character strings, and no rule
        /// here links their values.
        /// </summary>
        [MaxLength(20)] public string fFeesPayer { get; set; }
        /// <summary>
        /// Stores a path string of up to 255 characters, not the image itself.
        /// </summary>
        [MaxLength(255)] public string fPhotoPath { get; set; }

        [MaxLength(50)] public string mNIN { get; set; }
        [MaxLength(50)] public string mScIN { get; set; }
        [MaxLength(100)] public string mFirstName { get; set; }
        [MaxLength(100)] public string mLastName { get; set; }
        [MaxLength(100)] public string mOtherName { get; set; }
        [MaxLength(50)] public string mTelephone { get; set; }
        [MaxLength(20)] public string mLifeStatus { get; set; }
        [MaxLength(50)] public string mRelationship { get; set; }
        [MaxLength(50)] public string mReligion { get; set; }
        public string mAddress { get; set; }
        [MaxLength(150)] public string mPlaceOfWork { get; set; }
        [MaxLength(100)] public string mOccupation { get; set; }
        [MaxLength(100)] public string mEmail { get; set; }
        [MaxLength(20)] public string mFeesPayer { get; set; }

        [MaxLength(50)] public string gNIN { get; set; }
        [MaxLength(50)] public string gScIN { get; set; }
        [MaxLength(100)] public string gFirstName { get; set; }
        [MaxLength(100)] public string gLastName { get; set; }
        [MaxLength(100)] public string gOtherName { get; set; }
        [MaxLength(50)] public string gTelephone { get; set; }
        [MaxLength(50)] public string gRelationship { get; set; }
        [MaxLength(50)] public string gReligion { get; set; }
        public string gAddress { get; set; }
        [MaxLength(150)] public string gPlaceOfWork { get; set; }
        [MaxLength(100)] public string gOccupation { get; set; }
        [MaxLength(100)] public string gEmail { get; set; }
        [MaxLength(20)] public string gFeesPayer { get; set; }

        /// <summary>
        /// SpecialNeeds through MDD are unbounded strings with no MaxLength.
        /// </summary>
        public string SpecialNeeds { get; set; }
        public string ChronicDiseases { get; set; }
        public string PhysicalHandcap { get; set; }
        public string Allergies { get; set; }
        public string RestrictedFoodDrinks { get; set; }
        public string MedicalHistory { get; set; }
        public string SurgicalHistory { get; set; }
        public string MDD { get; set; }

        /// <summary>
        /// Games, Sports, CurrentPost, Club and Attedence each hold up to 100 characters.
        /// </summary>
        [MaxLength(100)] public string Games { get; set; }
        [MaxLength(100)] public string Sports { get; set; }
        [MaxLength(100)] public string CurrentPost { get; set; }
        [MaxLength(100)] public string Club { get; set; }
        [MaxLength(100)] public string Attedence { get; set; }

        /// <summary>
        /// Subject2 to Subject9 are eight separate 100-character properties rather than a list, so
        /// adding a subject means adding a property.
        /// </summary>
        [MaxLength(100)] public string Subject2 { get; set; }
        [MaxLength(100)] public string Subject3 { get; set; }
        [MaxLength(100)] public string Subject4 { get; set; }
        [MaxLength(100)] public string Subject5 { get; set; }
        [MaxLength(100)] public string Subject6 { get; set; }
        [MaxLength(100)] public string Subject7 { get; set; }
        [MaxLength(100)] public string Subject8 { get; set; }
        [MaxLength(100)] public string Subject9 { get; set; }
    }
}
