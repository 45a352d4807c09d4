/*
 * Checks a command-line receipt request and turns it into a ReceiptRequestValidation. Every
 * problem is collected as a Czech message in one list rather than thrown, and valid input is
 * converted into RevenueItem values. Validate first checks which parameters the mode allows. It
 * then resolves the subject: the active one, one looked up by Id, tax number or EIC, or in EET
 * mode a new subject to be created. It takes that subject's Preferences, validates each item
 * against them, checks the receipt total and, in EET mode, the EET values and amount. Items, EET
 * input, number and new subject are passed on only when no error was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Extensions;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Services;

namespace WelreNex.MikroKasa.CommandLine {
    public static class ReceiptRequestValidator {
        /// <summary>
        /// Name of the single item created when an EET request gives only an amount (/castka:) and
        /// no items.
        /// </summary>
        public const string EET_ITEM_NAME = "Evidovaná tržba";

        /// <summary>
        /// Prefix of the name given to a subject created for an unknown tax number or EIC; the
        /// identifier follows the prefix.
        /// </summary>
        public const string NEW_SUBJECT_NAME_PREFIX = "DIČ: ";

        public static ReceiptRequestValidation Validate( ReceiptRequestReadResult readResult, ISubjectManager subjectManager ) {
            if( readResult == null ) {
                throw new ArgumentNullException( "readResult" );
            }

            // Errors already found while reading the request go into the same list, so the caller
            // gets read and validation errors together.
            return Validate( readResult.Request, subjectManager, readResult.Errors );
        }

        public static ReceiptRequestValidation Validate( ReceiptRequest request, ISubjectManager subjectManager, IEnumerable<string> previousErrors = null ) {
            if( request == null ) {
                throw new ArgumentNullException( "request" );
            }

            if( subjectManager == null ) {
                throw new ArgumentNullException( "subjectManager" );
            }

            // The sequence is copied into a new list, and every check below appends to it. No
            // check stops early, so one call reports every problem found.
            List<string> errors = new List<string>( previousErrors ?? Enumerable.Empty<string>() );

            EetRequest eet = request.Eet;
            // EET mode needs both silent mode and IsEnabled set to true; a null or false IsEnabled
            // means an ordinary silent receipt.
            bool eetMode = request.Mode == ReceiptRequestMode.Silent && eet.IsEnabled == true;

            CheckEetUsage( request, errors );

            if( request.ExternalId != null && request.Mode != ReceiptRequestMode.Silent ) {
                errors.Add( "Parametr /id: (Id= v INI) lze použít jen v tichém režimu (/rezim:tichy)." );
            }

            if( request.PaymentMethod.HasValue && request.Mode != ReceiptRequestMode.Silent ) {
                errors.Add( "Parametr /platba: (Platba= v INI) lze použít jen v tichém režimu (/rezim:tichy)." );
            }

            if( request.PrireTraEnabled.HasValue && request.Mode != ReceiptRequestMode.Silent ) {
                errors.Add( "Parametr /priretra: (PrireTra= v INI) lze použít jen v tichém režimu (/rezim:tichy)." );
            }

            NewSubjectRequest newSubject = null;
            // In EET mode the subject may not exist yet; then subjectId is null and newSubject is
            // set instead. Outside EET mode a subject that cannot be resolved only adds an error.
            string subjectId = eetMode ? FindEetSubject( request, subjectManager, errors, out newSubject ) : FindSubject( request.Subject, subjectManager, errors );

            // Preferences come from the existing subject, or freshly constructed Preferences stand
            // in for a subject still to be created. With neither, preferences stay null and no
            // item is built, though item errors are still collected.
            Preferences preferences = subjectId != null ? subjectManager.GetContext( subjectId ).PreferencesStore.Current : newSubject != null ? new Preferences() : null;

            List<ReceiptRequestItem> itemData = request.Items.ToList();
            // Example: /castka:250 with no items gives one item with quantity 1, unit price 250
            // and no VAT rate of its own.
            if( eetMode && itemData.Count == 0 && eet.Amount.HasValue ) {
                // EET příkaz bez položek: celá částka tržby jako jedna položka "Evidovaná tržba".
                itemData.Add( new ReceiptRequestItem( "Parametr /castka", EET_ITEM_NAME, decimal.One, eet.Amount, null ) );
            }

            List<RevenueItem> items = new List<RevenueItem>();

            if( itemData.Count == 0 ) {
                errors.Add( eetMode ? "Požadavek neobsahuje žádnou položku účtenky ani částku tržby (/castka:)." : "Požadavek neobsahuje žádnou položku účtenky." );
            }

            foreach( ReceiptRequestItem item in itemData ) {
                RevenueItem revenueItem = ValidateItem( item, preferences, errors );
                if( revenueItem != null ) {
                    items.Add( revenueItem );
                }
            }

            // Celková částka nesmí být nulová a vratka musí mít povolený způsob platby.
            if( items.Count > 0 && items.Count == itemData.Count ) {
                // This runs only when every item converted, so a total built from just part of the
                // items is never checked.
                CheckTotal( items, request.PaymentMethod, errors );
            }

            string receiptNumber = null; EetDeliveryInput eetInput = null;
            // EET values are checked only when there are preferences to fall back on; if the
            // subject could not be resolved, its error is already in the list.
            if( eetMode && preferences != null ) {
                receiptNumber = eet.Number;
                // Items are passed only when the request listed its own items, so /castka: is
                // compared only against explicitly listed items and not against the item made from
                // it.
                eetInput = ValidateEet( eet, preferences, request.Items.Count > 0 ? items : null, errors );
            }

            CheckOutputPath( request.OutputPath, errors );

            // From here on, the result depends on whether any error was collected, read errors
            // included.
            bool isValid = errors.Count == 0;

            // An invalid result still keeps the subject Id, the revenue type and, in EET mode, the
            // issue time, while items fall back to an empty list. Revenue type comes from the
            // request, then from the subject preferences, then defaults to Standard. EetEnabled
            // stays null outside silent mode.
            return new ReceiptRequestValidation( request: request,
                                                 errors: errors,
                                                 subjectId: subjectId,
                                                 revenueType: request.RevenueType ?? preferences?.RevenueType ?? RevenueType.Standard,
                                                 items: isValid ? items : new List<RevenueItem>(),
                                                 eetEnabled: request.Mode != ReceiptRequestMode.Silent ? null : eet.IsEnabled,
                                                 eetInput: isValid ? eetInput : null,
                                                 receiptNumber: isValid ? receiptNumber : null,
                                                 issuedAt: eetMode ? eet.IssuedAt : null,
                                                 newSubject: isValid ? newSubject : null,
                                                 isRoundAmount: isValid && eetMode ? (bool?)false : null );
        }

        /// <summary>
        /// Sums the items through Revenue.Add and reads its TotalAmount and IsRefund. A zero total
        /// is always an error. A refund is rejected only when /platba: names a method whose info
        /// disallows refunds; with no payment method given it passes.
        /// </summary>
        private static void CheckTotal( IReadOnlyList<RevenueItem> items, PaymentMethod? paymentMethod, List<string> errors ) {
            Revenue revenue = new Revenue( null, null );
            foreach( RevenueItem item in items ) {
                revenue.Add( item );
            }

            if( revenue.TotalAmount == decimal.Zero ) {
                errors.Add( "Celková částka účtenky je nulová – účtenku s nulovou částkou nelze vystavit." );
            } else if( revenue.IsRefund && paymentMethod.HasValue && !PaymentMethodInfo.Get( paymentMethod.Value ).IsRefundAllowed ) {
                errors.Add( "Parametr /platba:" + paymentMethod.Value + ": Vratku (zápornou celkovou částku " + revenue.TotalAmount.ToString( AppCulture.Czech ) + ") nelze vystavit tímto způsobem platby" + " – použijte " + PaymentMethod.Cash + ", " + PaymentMethod.Card + " nebo " + PaymentMethod.None + "." );
            }
        }

        /// <summary>
        /// Null means no output file was requested. A bare file name such as out.txt has an empty
        /// directory part and is reported as a missing folder. A path that names an existing folder
        /// is rejected as a file.
        /// </summary>
        internal static void CheckOutputPath( string outputPath, List<string> errors ) {
            if( outputPath == null ) {
                return;
            }

            string directory = Path.GetDirectoryName( outputPath );
            if( string.IsNullOrEmpty( directory ) || !Directory.Exists( directory ) ) {
                errors.Add( "Složka pro výstupní soubor " + outputPath + " neexistuje." );
            } else if( Directory.Exists( outputPath ) ) {
                errors.Add( "Výstupní soubor " + outputPath + " je složka." );
            }
        }

        /// <summary>
        /// Returns early when no EET parameter and no /eet: was given. Outside silent mode any of
        /// them is an error. In silent mode, EET values without IsEnabled true are an error, while
        /// /eet: given alone is accepted.
        /// </summary>
        private static void CheckEetUsage( ReceiptRequest request, List<string> errors ) {
            EetRequest eet = request.Eet;

            if( !eet.HasValues && eet.IsEnabled == null ) {
                return;
            }

            if( request.Mode != ReceiptRequestMode.Silent ) {
                errors.Add( "Parametry EET (/eet:, /dic:, /eic:, /castka:, …) lze použít jen v tichém režimu (/rezim:tichy)." );
            } else if( eet.HasValues && eet.IsEnabled != true ) {
                errors.Add( "Parametry EET (/dic:, /eic:, /cislo:, /castka:, …) lze použít jen s /eet:ano v tichém režimu." );
            }
        }

        /// <summary>
        /// Without a subject, tax number or EIC this falls back to FindSubject with the active
        /// subject. Otherwise it returns the Id of exactly one matching subject, or null. A null
        /// return with newSubject set means a subject should be created; with newSubject null an
        /// error has been added.
        /// </summary>
        private static string FindEetSubject( ReceiptRequest request, ISubjectManager subjectManager, List<string> errors, out NewSubjectRequest newSubject ) {
            newSubject = null;

            EetRequest eet = request.Eet;

            if( request.Subject == null && eet.TaxIdNumber == null && eet.Eic == null ) {
                return FindSubject( null, subjectManager, errors );
            }

            // Existující subjekt se hledá nejprve podle Id, pak podle DIČ nebo EIC.
            List<SubjectInfo> bySubject;
            if( request.Subject != null ) {
                SubjectInfo byId = SubjectLookup.FindById( subjectManager, request.Subject );
                // The /subjekt: text is first tried as an Id; if no subject has that Id, the same
                // text is matched as a tax number or EIC.
                bySubject = byId != null ? new List<SubjectInfo>() { byId } : SubjectLookup.FindByIdentifiers( subjectManager, new[] { request.Subject } );
            } else {
                bySubject = SubjectLookup.FindByIdentifiers( subjectManager, new[] { eet.TaxIdNumber, eet.Eic } );
            }

            // Exactly one match is used; several matches are reported by name and require an
            // explicit Id.
            if( bySubject.Count == 1 ) {
                return bySubject[ 0 ].Id;
            } else if( bySubject.Count > 1 ) {
                errors.Add( "DIČ/EIC odpovídá více subjektům (" + string.Join( ", ", bySubject.Select( s => s.Name ) ) + ") – zadejte Id subjektu (/subjekt:)." );
                return null;
            }

            // Subjekt neexistuje – nový se založí podle DIČ nebo EIC.
            string taxIdNumber = eet.EffectiveTaxIdNumber ?? ( PreferenceValidator.IsEic( SubjectLookup.Normalize( request.Subject ) ) ? SubjectLookup.Normalize( request.Subject ) : null );
            if( taxIdNumber == null ) {
                errors.Add( request.Subject != null ? "Subjekt „" + request.Subject + "“ neexistuje (zadejte Id, DIČ nebo EIC subjektu; nový subjekt se založí podle /dic: nebo /eic:)." : "Zadejte subjekt (/subjekt:) nebo DIČ či EIC (/dic:, /eic:)." );
                return null;
            }

            string name = NEW_SUBJECT_NAME_PREFIX + taxIdNumber;
            // The generated name is checked against existing subjects before a new subject is
            // offered.
            SubjectInfo nameConflict = subjectManager.FindNameConflict( name );
            if( nameConflict != null ) {
                errors.Add( "Subjekt s DIČ/EIC " + taxIdNumber + " neexistuje a nový nelze založit – název „" + name + "“ koliduje se subjektem „" + nameConflict.Name + "“." );
                return null;
            }

            // A missing /dic: or /eic: is filled with the derived identifier. Null is returned
            // because the subject has no Id yet; the caller sees newSubject instead.
            newSubject = new NewSubjectRequest( name, eet.TaxIdNumber ?? taxIdNumber, eet.Eic ?? taxIdNumber, eet );
            return null;
        }

        /// <summary>
        /// Without /subjekt: the active subject is used, and having none is an error; otherwise the
        /// lookup and its error messages are left to SubjectLookup.Find.
        /// </summary>
        private static string FindSubject( string subject, ISubjectManager subjectManager, List<string> errors ) {
            if( subject == null ) {
                if( subjectManager.ActiveSubjectId == null ) {
                    errors.Add( "Není aktivní žádný subjekt." );
                }

                return subjectManager.ActiveSubjectId;
            }

            return SubjectLookup.Find( subject, subjectManager, errors );
        }

        /// <summary>
        /// Each value falls back from the parameter to the subject preferences and is checked with
        /// the EET-enabled rules. Errors are prefixed with the parameter name, such as "EET
        /// (/pokladna:): …". /dic: is checked only when given.
        /// </summary>
        private static EetDeliveryInput ValidateEet( EetRequest eet, Preferences preferences, IReadOnlyList<RevenueItem> items, List<string> errors ) {
            // Údaje pro EET se berou nejprve z parametrů, chybějící z nastavení subjektu.

            string eic = eet.EffectiveEic ?? preferences.Eic;
            string businessId = eet.UnitId ?? preferences.BusinessId;
            string cashRegisterId = eet.CashRegisterId ?? preferences.CashRegisterId;
            string number = eet.Number ?? preferences.DisplayReceiptNumber;
            string delegatingEic = eet.DelegatingEic ?? preferences.EetDelegatingEic;

            AddError( errors, "/dic:", eet.TaxIdNumber == null ? null : PreferenceValidator.TaxIdNumber( eet.TaxIdNumber ) );
            AddError( errors, "/eic:", PreferenceValidator.Eic( eic, isEetEnabled: true ) );
            AddError( errors, "/provozovna:", PreferenceValidator.BusinessId( businessId, isEetEnabled: true ) );
            AddError( errors, "/pokladna:", PreferenceValidator.CashRegisterId( cashRegisterId, isEetEnabled: true ) );
            AddError( errors, "/cislo:", PreferenceValidator.RevenueNumber( number ) );
            AddError( errors, "/eicpoverujiciho:", PreferenceValidator.DelegatingEic( delegatingEic ) );

            // Částka může mít nejvýše 2 desetinná místa.
            if( eet.Amount is decimal amount && !HasAtMostTwoDecimals( amount ) ) {
                errors.Add( "EET (/castka:): Částka " + amount.ToString( AppCulture.Czech ) + " má více než 2 desetinná místa." );
            }

            // Zadaná částka tržby musí souhlasit s celkovou částkou účtenky.
            if( items != null && items.Count > 0 ) {
                Revenue revenue = new Revenue( number, null );
                foreach( RevenueItem item in items ) {
                    revenue.Add( item );
                }

                // The total is read from a Receipt built with the current time and
                // PaymentMethod.Cash, used only for its Totals. It is compared exactly with
                // /castka:, so 100.00 against a total of 99.90 is an error.
                decimal totalAmount = Receipt.Create( revenue, DateTime.Now, false, null , ReceiptSource.CommandLine, null, PaymentMethod.Cash, null ).Totals.TotalAmount;
                if( eet.Amount.HasValue && totalAmount != eet.Amount.Value ) {
                    errors.Add( "EET (/castka:): Částka " + eet.Amount.Value.ToString( AppCulture.Czech ) + " nesouhlasí s celkovou částkou účtenky " + totalAmount.ToString( AppCulture.Czech ) + "." );
                }
            }

            // The returned input holds only values given as parameters; the preference fallbacks
            // above serve only the checks.
            return new EetDeliveryInput {
                Eic = eet.EffectiveEic,
                UnitId = eet.UnitId,
                CashRegisterId = eet.CashRegisterId,
                CertificateThumbprint = eet.CertificateThumbprint,
                Environment = eet.Environment,
                IsVerification = eet.IsVerification,
                DelegatingEic = eet.DelegatingEic,
                IsMultipleTaxpayers = eet.IsMultipleTaxpayers,
                AmountForLaterDrawing = eet.AmountForLaterDrawing,
                LaterDrawingAmount = eet.LaterDrawingAmount
            };
        }

        /// <summary>
        /// Rounding to 2 places leaves the value equal only when nothing beyond hundredths is set.
        /// For example, 12.30 and 12.300 pass, while 12.345 rounds to 12.34 and fails.
        /// </summary>
        private static bool HasAtMostTwoDecimals( decimal amount ) {
            return decimal.Round( amount, 2 ) == amount;
        }

        /// <summary>
        /// A null or empty message from a validator means the value is fine.
        /// </summary>
        private static void AddError( List<string> errors, string parameter, string error ) {
            if( !string.IsNullOrEmpty( error ) ) {
                errors.Add( "EET (" + parameter + "): " + error );
            }
        }

        /// <summary>
        /// Collects the item's errors, then returns a RevenueItem only when the item added none,
        /// preferences exist and both quantity and unit price were given; otherwise it returns
        /// null.
        /// </summary>
        private static RevenueItem ValidateItem( ReceiptRequestItem item, Preferences preferences, List<string> errors ) {
            int errorsBefore = errors.Count;

            if( string.IsNullOrWhiteSpace( item.Name ) ) {
                errors.Add( item.Source + ": Chybí název položky." );
            }

            if( item.Quantity.HasValue || item.UnitPrice.HasValue ) {
                // A missing quantity or price counts as 1 just for this check, so the value that
                // was given is still validated.
                string error = RevenueItem.Validate( item.Quantity ?? decimal.One, item.UnitPrice ?? decimal.One );
                if( error != null ) {
                    errors.Add( item.Source + ": " + error );
                }
            }

            VatRate? vatRate = null;
            if( preferences != null ) {
                // VAT payers get the item's rate or the subject's default rate. For non-payers the
                // rate stays null and giving one is an error. Without preferences no VAT check
                // runs.
                if( preferences.IsVatPayer ) {
                    vatRate = item.VatRate ?? preferences.DefaultVatRate.ToVatRate();
                } else if( item.VatRate.HasValue ) {
                    errors.Add( item.Source + ": Subjekt není plátce DPH – sazbu DPH nelze zadat." );
                }
            }

            if( errors.Count != errorsBefore || preferences == null || item.Quantity == null || item.UnitPrice == null ) {
                return null;
            }

            return new RevenueItem( item.Name.Trim(), item.Quantity.Value, item.UnitPrice.Value, vatRate );
        }
    }
}
