/*
 * Holds a subject that is to be created for an EET receipt request because no existing subject
 * matched its tax number or EIC. ApplyTo writes the request's EET settings into that subject's
 * Preferences.
 */
using System;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.CommandLine {
    // Požadavek na založení subjektu zjištěného ze zadaného DIČ (EET); údaje evidenčních čísel se přitom nastaví podle zadaných parametrů EET.
    public sealed class NewSubjectRequest {
        /// <summary>
        /// Name and eet are required and throw ArgumentNullException when null; taxIdNumber and eic
        /// may be null.
        /// </summary>
        public NewSubjectRequest( string name, string taxIdNumber, string eic, EetRequest eet ) {
            Name = name ?? throw new ArgumentNullException( "name" );
            TaxIdNumber = taxIdNumber;
            Eic = eic;
            Eet = eet ?? throw new ArgumentNullException( "eet" );
        }

        public string Name { get; }

        public string TaxIdNumber { get; }

        public string Eic { get; }

        public EetRequest Eet { get; }

        // Nastaví údaje subjektu podle zadaných parametrů EET (nezadané ponechá) a zapne EET.
        public void ApplyTo( Preferences preferences ) {
            if( preferences == null ) {
                throw new ArgumentNullException( "preferences" );
            }

            // The tax number and EIC are copied as they stand, so a null here clears the stored
            // value, unlike the fields below.
            preferences.TaxIdNumber = TaxIdNumber;
            preferences.Eic = Eic;
            // Each EET value left null in the request keeps what the preferences already hold,
            // while EET itself is switched on whatever the request says.
            preferences.BusinessId = Eet.UnitId ?? preferences.BusinessId;
            preferences.CashRegisterId = Eet.CashRegisterId ?? preferences.CashRegisterId;
            preferences.IsEetEnabled = true;
            preferences.EetEnvironment = Eet.Environment ?? preferences.EetEnvironment;
            preferences.IsEetVerification = Eet.IsVerification ?? preferences.IsEetVerification;
            preferences.EetCertificateThumbprint = Eet.CertificateThumbprint ?? preferences.EetCertificateThumbprint;
            preferences.EetDelegatingEic = Eet.DelegatingEic ?? preferences.EetDelegatingEic;
            preferences.IsEetMultipleTaxpayers = Eet.IsMultipleTaxpayers ?? preferences.IsEetMultipleTaxpayers;
        }
    }
}
