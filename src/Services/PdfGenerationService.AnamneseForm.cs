/*
 * Renders a patient health questionnaire (anamnesis form) into a PDF with QuestPDF. When a web
 * submission is given, the form is filled from it; when it is null, the form is blank with lines
 * to write on. The single method loads the practice settings and logo and resolves fonts and
 * colours. It then builds one page template whose header, personal-data block, question
 * categories, optional timeline table and signature area flow across as many pages as needed.
 * Categories come from BuildPdfRenderCategories as question/answer pairs, and medication,
 * supplement and sport questions read the submission's structured lists instead of the answer
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PraxismanagerV2.Core.Helpers;
using PraxismanagerV2.Core.Interfaces;
using PraxismanagerV2.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PraxismanagerV2.Services;

public partial class PdfGenerationService: IPdfGenerationService
{
	/// <summary>
	/// Builds and writes the PDF to targetPath. anamnese null means a blank form; customTitle,
	/// customDesc and customColorHex replace the defaults only when non-blank.
	/// </summary>
	private async Task RunUnifiedPdfGeneratorAsync(string targetPath, List<FormCategoryModel> categories, bool includeTimeline, WebAnamneseDto? anamnese, string customTitle, string customDesc, string customColorHex)
	{
		var praxis = GetPraxisSettings();
		// Stays null unless the configured logo file exists, can be read and is non-empty, so the
		// header can skip the logo column entirely.
		QuestPDF.Infrastructure.Image? validLogo = null;
		if (!string.IsNullOrWhiteSpace(praxis.LogoPath) && File.Exists(praxis.LogoPath))
		{
			// Any failure while reading or decoding the logo is swallowed, so a broken logo file
			// only drops the logo instead of failing the whole PDF.
			try
			{
				// FileShare.ReadWrite lets the logo be read even while another handle has it open
				// for writing; the bytes are copied to memory so both streams close before
				// rendering starts.
				using var fs = new FileStream(praxis.LogoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				using var ms = new MemoryStream();
				fs.CopyTo(ms);
				var logoBytes = ms.ToArray();
				if (logoBytes.Length > 0)
				{
					validLogo = QuestPDF.Infrastructure.Image.FromBinaryData(logoBytes);
				}
			}
			catch {}
		}

		// Resolve document-specific typography.
		const float baseTitleSize = 20f;
		const float baseSubSize = 12f;
		const float baseBodySize = 9f;
		const float baseFooterSize = 7.5f;
		// These base sizes only go into ResolvePdfTypography; the layout below uses the returned
		// typo values, not the constants.
		var typo = ResolvePdfTypography(praxis, baseTitleSize, baseSubSize, baseBodySize, baseFooterSize);
		var bodyFont = typo.BodyFont;
		var colorTextMain = typo.BodyColor;
		var colorTextMuted = "#666666";
		var colorLine = "#EAE6DF";

		// Colour fallback chain: the custom colour is tried first, then the practice PDF colour,
		// then the fixed hex value, each passed through GetSafeColor.
		var accentColor = GetSafeColor(customColorHex, GetSafeColor(praxis.PdfColor, "#3A5A40"));
		// Titles and subheadings keep the typography colours unless a custom colour string is
		// given at all; then they take the accent, which has already fallen back if that string
		// was unusable.
		var titleColor = string.IsNullOrWhiteSpace(customColorHex) ? typo.TitleColor : accentColor;
		var subColor = string.IsNullOrWhiteSpace(customColorHex) ? typo.SubColor : accentColor;

		// Layout building and file writing run on a thread-pool task; the lambdas only capture the
		// locals prepared above.
		await Task.Run(() =>
		{
			var doc = Document.Create(container =>
			{
				container.Page(page =>
				{
					// The watermark sits in the page background layer, so it appears behind the
					// content on every page of a sandbox-mode PDF.
					if (_databaseService.IsSandboxMode)
					{
						page.Background().AlignCenter().AlignMiddle().Rotate(-45).Text("SANDBOX - TEST").FontSize(100).SemiBold().FontColor(Colors.Red.Lighten4);
					}

					page.MarginTop(1, Unit.Centimetre);
					page.MarginBottom(1, Unit.Centimetre);
					page.MarginLeft(1, Unit.Centimetre);
					page.MarginRight(1, Unit.Centimetre);
					page.PageColor(Colors.White);
					// Default body style for every text element; the explicit FontSize and
					// FontColor calls below override it per element.
					page.DefaultTextStyle(x => x.FontSize(typo.BodySize).FontFamily(bodyFont).FontColor(typo.BodyColor));

					page.Header().PaddingBottom(10).Column(header =>
					{
						header.Item().Row(row =>
						{
							row.RelativeItem().Column(col =>
							{
								if (anamnese != null)
								{
									// The filled form appends the suffix to customTitle without
									// the blank-title fallback used for the empty form, so an
									// empty title yields only the suffix.
									col.Item().Text(customTitle + " (Ausgefüllt)").FontSize(typo.TitleSize).SemiBold().FontColor(titleColor).FontFamily(typo.TitleFont);
									col.Item().Text(string.IsNullOrWhiteSpace(praxis.PraxisName) ? "SolreTo" : praxis.PraxisName).FontSize(11).FontColor(colorTextMuted);
									col.Item().PaddingTop(3).Text($"Patient: {anamnese.Name}").FontSize(11).SemiBold().FontColor(colorTextMain);
								}
								else
								{
									col.Item().Text(string.IsNullOrWhiteSpace(customTitle) ? "Gesundheitsfragebogen" : customTitle).FontSize(typo.TitleSize).SemiBold().FontColor(titleColor).FontFamily(typo.TitleFont);
									col.Item().Text(string.IsNullOrWhiteSpace(praxis.PraxisName) ? "SolreTo" : praxis.PraxisName).FontSize(11).FontColor(colorTextMuted);
									col.Item().PaddingTop(3).Text(string.IsNullOrWhiteSpace(customDesc) ? "Bitte nehmen Sie sich Zeit für die folgenden Fragen." : customDesc).FontSize(9).Italic().FontColor(colorTextMuted);
								}
							});
							if (validLogo != null)
							{
								// The logo gets a fixed 100-point column on the right, and the
								// title column takes the remaining width.
								row.ConstantItem(100, Unit.Point).AlignRight().AlignTop().Width(100, Unit.Point).Image(validLogo);
							}
						});
						// The accent rule belongs to the Header, so it is repeated on every page
						// under the title block.
						header.Item().PaddingTop(8).Height(1).Background(accentColor);
					});

					page.Content().Column(col =>
					{
						// Four rows of two fields each. A field shows the submitted value when
						// present; otherwise it shows a thin muted line (8 points below the label,
						// 0.5 high) for handwriting.
						col.Item().PaddingBottom(15).Column(stammdaten =>
						{
							stammdaten.Item().PaddingBottom(6).Text("Persönliche Daten & Vitalwerte").FontSize(typo.SubSize).SemiBold().FontColor(subColor).FontFamily(typo.SubFont);
							stammdaten.Item().Border(0.5f).BorderColor(colorLine).Padding(8).Background("#FDFDFD").Column(c =>
							{
								c.Item().Row(row =>
								{
									row.RelativeItem().PaddingRight(10).Column(inner =>
									{
										inner.Item().Text("Name, Vorname").FontSize(7.5f).FontColor(colorTextMuted);
										if (anamnese != null && !string.IsNullOrWhiteSpace(anamnese.Name))
										{
											inner.Item().PaddingTop(2).Text(anamnese.Name).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
									row.RelativeItem().PaddingLeft(10).Column(inner =>
									{
										inner.Item().Text("Geburtsdatum").FontSize(7.5f).FontColor(colorTextMuted);
										if (anamnese != null && !string.IsNullOrWhiteSpace(anamnese.Dob))
										{
											var dobString = anamnese.Dob;
											// DateTime.TryParse uses the current culture; a
											// parsable value such as "1980-05-03" prints as
											// "03.05.1980", and an unparsable one is printed as
											// entered.
											if (DateTime.TryParse(anamnese.Dob, out var dt))
											{
												dobString = dt.ToString("dd.MM.yyyy");
											}
											inner.Item().PaddingTop(2).Text(dobString).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
								});
								c.Item().PaddingTop(10).Row(row =>
								{
									row.RelativeItem().PaddingRight(10).Column(inner =>
									{
										inner.Item().Text("Straße, Hausnummer").FontSize(7.5f).FontColor(colorTextMuted);
										// Only Street decides whether a value is shown; the house
										// number is appended and the result trimmed, so a house
										// number without a street still gives a blank line.
										if (anamnese != null && !string.IsNullOrWhiteSpace(anamnese.Street))
										{
											inner.Item().PaddingTop(2).Text($"{anamnese.Street} {anamnese.HouseNumber}".Trim()).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
									row.RelativeItem().PaddingLeft(10).Column(inner =>
									{
										inner.Item().Text("PLZ, Ort").FontSize(7.5f).FontColor(colorTextMuted);
										// Only City is checked here, so a postcode with no city
										// gives a blank line, while a city with no postcode prints
										// just the city after trimming.
										if (anamnese != null && !string.IsNullOrWhiteSpace(anamnese.City))
										{
											inner.Item().PaddingTop(2).Text($"{anamnese.Zip} {anamnese.City}".Trim()).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
								});
								c.Item().PaddingTop(10).Row(row =>
								{
									row.RelativeItem().PaddingRight(10).Column(inner =>
									{
										inner.Item().Text("Telefonnummer").FontSize(7.5f).FontColor(colorTextMuted);
										if (anamnese != null && !string.IsNullOrWhiteSpace(anamnese.Phone))
										{
											inner.Item().PaddingTop(2).Text(anamnese.Phone).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
									row.RelativeItem().PaddingLeft(10).Column(inner =>
									{
										inner.Item().Text("E-Mail Adresse").FontSize(7.5f).FontColor(colorTextMuted);
										if (anamnese != null && !string.IsNullOrWhiteSpace(anamnese.Email))
										{
											inner.Item().PaddingTop(2).Text(anamnese.Email).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
								});
								c.Item().PaddingTop(10).Row(row =>
								{
									row.RelativeItem().PaddingRight(10).Column(inner =>
									{
										inner.Item().Text("Versicherungsart & Zusatzversicherung").FontSize(7.5f).FontColor(colorTextMuted);
										// Unlike the other fields, this one prints whenever a
										// submission exists, even if empty. With no type but the
										// flag set, the text becomes "- (Mit HP-Zusatz)".
										var ins = "-";
										if (anamnese != null)
										{
											if (!string.IsNullOrWhiteSpace(anamnese.InsuranceType))
											{
												ins = anamnese.InsuranceType;
											}
											if (anamnese.Insurance)
											{
												ins += " (Mit HP-Zusatz)";
											}
										}
										if (anamnese != null)
										{
											inner.Item().PaddingTop(2).Text(ins).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
									row.RelativeItem().PaddingLeft(10).Column(inner =>
									{
										inner.Item().Text("Vitalwerte (Größe, Gewicht, Puls, Blutdruck)").FontSize(7.5f).FontColor(colorTextMuted);
										// Each non-blank raw vital adds one part, and the parts
										// are joined with " | ". For example, only pulse 72 and
										// blood pressure 120/80 give "Puls: 72 | RR: 120/80". With
										// no parts, "-" stays.
										var vit = "-";
										if (anamnese != null)
										{
											var list = new List<string>();
											if (!string.IsNullOrWhiteSpace(anamnese.Height))
											{
												// The raw Height string is tested, but the prepared
												// BodyHeightDisplay text is what gets printed;
												// weight below works the same way.
												list.Add(anamnese.BodyHeightDisplay);
											}

											if (!string.IsNullOrWhiteSpace(anamnese.Weight))
											{
												list.Add(anamnese.BodyWeightDisplay);
											}

											if (!string.IsNullOrWhiteSpace(anamnese.Pulse))
											{
												list.Add("Puls: " + anamnese.Pulse);
											}

											if (!string.IsNullOrWhiteSpace(anamnese.Bp))
											{
												list.Add("RR: " + anamnese.Bp);
											}

											if (list.Any())
											{
												vit = string.Join(" | ", list);
											}
										}
										if (anamnese != null)
										{
											inner.Item().PaddingTop(2).Text(vit).FontSize(10).SemiBold();
										}
										else
										{
											inner.Item().PaddingTop(8).Height(0.5f).Background(colorTextMuted);
										}
									});
								});
							});
						});
						// Categories whose question list is empty are skipped, so no heading is
						// printed without questions under it.
						var renderCategories = BuildPdfRenderCategories(categories, anamnese);
						foreach (var renderCat in renderCategories)
						{
							if (!renderCat.Questions.Any())
							{
								continue;
							}

							col.Item().PaddingBottom(12).Column(catCol =>
							{
								catCol.Item().PaddingBottom(6).Text(renderCat.Title).FontSize(typo.SubSize).SemiBold().FontColor(subColor).FontFamily(typo.SubFont);
								foreach (var (question, answer) in renderCat.Questions)
								{
									// The normalized title is used both as the printed heading and
									// as the text for the keyword checks below.
									var qDisplayTitle = WebAnamneseDto.NormalizeTitle(question.Title);

								// ShowEntire keeps each question block (title plus boxes or lines)
								// together instead of splitting it across a page break.
								catCol.Item().ShowEntire().PaddingBottom(8).Column(qCol =>
								{
									// A question type not handled by any branch below gets only
									// this title and no answer area.
									qCol.Item().PaddingBottom(2).Text(qDisplayTitle).FontSize(9).SemiBold().FontColor(colorTextMain);

								// The checks run in order, so a title matching several keywords
								// counts as the first match, medication before supplements before
								// sport. Custom questions match only by Id.
								// A custom section (IsCustom) turns off keyword matching for all
								// three list types, not only medication.
								bool isMedListRow = question.Id == "meds_list" || (!question.IsCustom && !renderCat.IsCustom && qDisplayTitle.Contains("Medikament", StringComparison.OrdinalIgnoreCase));
								bool isSuppListRow = question.Id == "supps_list" || (!question.IsCustom && !renderCat.IsCustom && (qDisplayTitle.Contains("Nahrungsergänzung", StringComparison.OrdinalIgnoreCase) || qDisplayTitle.Contains("Supplement", StringComparison.OrdinalIgnoreCase)));
								bool isSportListRow = question.Id == "sport_types" || (!question.IsCustom && !renderCat.IsCustom && qDisplayTitle.Contains("Sport", StringComparison.OrdinalIgnoreCase));

								if (isMedListRow)
								{
									// Each medication prints its name in bold and, after the
									// embedded line break, a muted line with dose and the from/to
									// period; with none submitted, three blank lines are drawn.
									if (anamnese?.StatusQuo?.Current?.Meds != null && anamnese.StatusQuo.Current.Meds.Any())
									{
										foreach (var m in anamnese.StatusQuo.Current.Meds)
										{
											qCol.Item().PaddingLeft(6).PaddingBottom(4).Text(t =>
											{
												t.Span($"• {m.Name}\n").SemiBold().FontSize(9.5f).FontColor(colorTextMain);
												t.Span($"  {m.Dose} | Von {m.From} bis {m.To}").FontSize(8.5f).FontColor(colorTextMuted);
											});
										}
									}
									else
									{
										// Three writing lines, 10, 12 and 12 points apart, give
										// room for several handwritten entries.
										qCol.Item().PaddingTop(10).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
									}
								}
								else if (isSuppListRow)
								{
									// Supplements show only name and dose, with no period line,
									// and otherwise fall back to the same three blank lines.
									if (anamnese?.StatusQuo?.Current?.Supps != null && anamnese.StatusQuo.Current.Supps.Any())
									{
										foreach (var s in anamnese.StatusQuo.Current.Supps)
										{
											qCol.Item().PaddingLeft(6).PaddingBottom(4).Text(t =>
											{
												t.Span($"• {s.Name}\n").SemiBold().FontSize(9.5f).FontColor(colorTextMain);
												t.Span($"  {s.Dose}").FontSize(8.5f).FontColor(colorTextMuted);
											});
										}
									}
									else
									{
										qCol.Item().PaddingTop(10).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
									}
								}
								else if (isSportListRow)
								{
									// The list is printed when at least one sport type is
									// non-blank or the free "Other" text is set. Blank types are
									// filtered out both in this test and in the loop.
									if (anamnese?.StatusQuo?.Lifestyle?.Sports != null && ((anamnese.StatusQuo.Lifestyle.Sports.Types != null && anamnese.StatusQuo.Lifestyle.Sports.Types.Any(x => !string.IsNullOrWhiteSpace(x))) || !string.IsNullOrWhiteSpace(anamnese.StatusQuo.Lifestyle.Sports.Other)))
									{
										if (anamnese.StatusQuo.Lifestyle.Sports.Types != null)
										{
											foreach (var type in anamnese.StatusQuo.Lifestyle.Sports.Types.Where(x => !string.IsNullOrWhiteSpace(x)))
											{
												qCol.Item().PaddingLeft(6).PaddingBottom(2).Text($"• {type}").FontSize(9.5f).FontColor(colorTextMain);
											}
										}

										if (!string.IsNullOrWhiteSpace(anamnese.StatusQuo.Lifestyle.Sports.Other))
										{
											qCol.Item().PaddingLeft(6).PaddingBottom(2).Text($"• {anamnese.StatusQuo.Lifestyle.Sports.Other}").FontSize(9.5f).FontColor(colorTextMain);
										}

										// Frequency and duration are joined with " | ", then
										// spaces and pipes are trimmed from both ends. "2x" with
										// an empty duration becomes "2x", and both empty give ""
										// so no Pensum line appears.
										var pensum = $"{anamnese.StatusQuo.Lifestyle.Sports.Freq} | {anamnese.StatusQuo.Lifestyle.Sports.Duration}".Trim(' ', '|');
										if (!string.IsNullOrWhiteSpace(pensum))
										{
											qCol.Item().PaddingLeft(6).PaddingTop(2).Text($"Pensum: {pensum}").FontSize(9).Italic().FontColor(colorTextMuted);
										}
									}
									else
									{
										// With no sport data, only two blank lines are drawn, one
										// fewer than for the medication and supplement lists.
										qCol.Item().PaddingTop(10).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
									}
								}
								else if (question.QuestionType == "Freitext")
								{
									// Free-text answers are printed verbatim; blank answers get
									// two writing lines.
									if (!string.IsNullOrWhiteSpace(answer))
									{
										qCol.Item().Text(answer).FontSize(9.5f).FontColor(colorTextMain);
									}
									else
									{
										qCol.Item().PaddingTop(10).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
									}
								}
								else if (question.QuestionType == "Skala (1-10)")
								{
									qCol.Item().PaddingTop(4).Row(r =>
									{
										// Always draws ten boxes labelled 1 to 10, and any of them
										// can be marked from the answer.
										for (var i = 1; i <= 10; i++)
										{
											var isSelected = false;
											if (!string.IsNullOrWhiteSpace(answer))
											{
												var cleaned = answer.Trim();
												// A pure integer answer marks exactly that box.
												// Otherwise every standalone number in the text is
												// marked: "7-8" marks 7 and 8, and "ca. 10" marks
												// only 10, since \b1\b does not match inside "10".
												if (int.TryParse(cleaned, out var aVal))
												{
													isSelected = aVal == i;
												}
												else
												{
													isSelected = Regex.IsMatch(cleaned, $@"\b{i}\b");
												}
											}
											// A C# for loop has a single loop variable for all
											// iterations, so the label lambda gets its own copy of
											// this iteration's number.
											var currentI = i;

											r.AutoItem().PaddingRight(8).Row(boxRow =>
											{
												// A marked box is filled with the accent colour and
												// carries a white X; an unmarked box is transparent
												// with an empty label.
												boxRow.AutoItem().Width(12).Height(12).Border(0.5f).BorderColor(colorTextMuted).Background(isSelected ? accentColor : Colors.Transparent).AlignCenter().AlignMiddle().Text(isSelected ? "X" : "").FontSize(8).FontColor(Colors.White).SemiBold();
												boxRow.AutoItem().PaddingLeft(3).AlignMiddle().Text(currentI.ToString()).FontSize(8).FontColor(colorTextMuted);
											});
										}
									});
								}
								else if (question.QuestionType == "Multiple Choice" || question.QuestionType == "Dropdown")
								{
									// Options with blank values are dropped, so an option list
									// with only blank values falls through to the plain-answer
									// branch below.
									var opts = question.OptionsList.Where(o => !string.IsNullOrWhiteSpace(o.Value)).ToList();
									if (opts.Any())
									{
										// Two equal relative columns; the option cells fill left
										// to right and wrap into new rows.
										qCol.Item().PaddingTop(4).Table(t =>
										{
											t.ColumnsDefinition(cd =>
											{
												cd.RelativeColumn();
												cd.RelativeColumn();
											});

											foreach (var opt in opts)
											{
												var isSelected = false;
												if (!string.IsNullOrWhiteSpace(answer) && !string.IsNullOrWhiteSpace(opt.Value))
												{
													var cleanAns = answer.Trim();
													var cleanOpt = opt.Value.Trim();
													// An option counts as chosen on an exact match, on a
													// match with any comma- or pipe-separated part, or
													// when its text occurs anywhere inside the answer.
													// All tests ignore case. "Kopfschmerzen, Migräne"
													// marks both options, and an option "Kopf" would be
													// marked too.
													if (cleanAns.Equals(cleanOpt, StringComparison.OrdinalIgnoreCase) || cleanAns.Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).Any(v => v.Equals(cleanOpt, StringComparison.OrdinalIgnoreCase)) || cleanAns.IndexOf(cleanOpt, StringComparison.OrdinalIgnoreCase) >= 0)
													{
														isSelected = true;
													}
												}

												t.Cell().PaddingBottom(4).PaddingRight(10).Row(boxRow =>
												{
													boxRow.AutoItem().Width(12).Height(12).Border(0.5f).BorderColor(colorTextMuted).Background(isSelected ? accentColor : Colors.Transparent).AlignCenter().AlignMiddle().Text(isSelected ? "X" : "").FontSize(8).FontColor(Colors.White).SemiBold();
													boxRow.RelativeItem().PaddingLeft(5).AlignTop().Text(opt.Value).FontSize(8.5f).FontColor(colorTextMain);
												});
											}
										});
									}
									else if (!string.IsNullOrWhiteSpace(answer))
									{
										// Without usable options, the raw answer is printed as
										// text, or two blank lines are drawn when it is empty as
										// well.
										qCol.Item().Text(answer).FontSize(9.5f).FontColor(colorTextMain);
									}
									else
									{
										qCol.Item().PaddingTop(10).Height(0.5f).Background(colorLine);
										qCol.Item().PaddingTop(12).Height(0.5f).Background(colorLine);
									}
								}
								});
								}
							});
						}
						// The timeline always starts on a new page, after all the question
						// categories.
						if (includeTimeline)
						{
							col.Item().PageBreak();
							col.Item().PaddingBottom(6).Text("Medizinischer Lebenslauf / Zeitstrahl").FontSize(typo.SubSize).SemiBold().FontColor(subColor).FontFamily(typo.SubFont);
							col.Item().PaddingBottom(8).Text("Bitte tragen Sie hier wichtige medizinische Ereignisse chronologisch ein.").FontSize(9).Italic().FontColor(colorTextMuted);

							col.Item().Table(t =>
							{
								t.ColumnsDefinition(cd =>
								{
									// A fixed 80-point column holds the age/year, and the
									// description takes the rest of the width.
									cd.ConstantColumn(80f);
									cd.RelativeColumn();
								});

								// A QuestPDF table header is repeated at the top of each page the
								// table spans.
								t.Header(h =>
								{
									h.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).Text("ALTER / JAHR").FontSize(7.5f).SemiBold().FontColor(colorTextMuted);
									h.Cell().BorderBottom(1).BorderColor(colorLine).PaddingBottom(4).Text("EREIGNIS (Krankheit, Unfall, Operation, etc.)").FontSize(7.5f).SemiBold().FontColor(colorTextMuted);
								});

								if (anamnese?.Events != null && anamnese.Events.Any())
								{
									// Events are sorted by TimeValue with that type's default
									// ordering, not by the order they were entered.
									foreach (var ev in anamnese.Events.OrderBy(x => x.TimeValue))
									{
										t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Text(ev.TimeValue).FontSize(9).SemiBold();
										t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(6).Column(ic =>
										{
											ic.Item().Text(ev.Description).FontSize(9);
											if (!string.IsNullOrWhiteSpace(ev.Notes))
											{
												ic.Item().PaddingTop(2).Text("Anmerkung: " + ev.Notes).FontSize(8).Italic().FontColor(colorTextMuted);
											}
										});
									}
									// Five empty rows after the submitted events leave room for
									// handwritten additions; a form without events gets twelve
									// empty rows instead.
									for (var i = 0; i < 5; i++)
									{
										t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(8).Text("");
										t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(8).Text("");
									}
								}
								else
									for (var i = 0; i < 12; i++)
									{
										t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(8).Text("");
										t.Cell().BorderBottom(0.5f).BorderColor(colorLine).PaddingVertical(8).Text("");
									}
							});
						}

						// Signature & Date
						col.Item().PaddingTop(20).Column(sigCol =>
						{
							// The consent text and the place/date and signature lines are printed
							// on both blank and filled forms, right after the last content.
							sigCol.Item().PaddingBottom(10).Text("Ich bestätige die Richtigkeit und Vollständigkeit meiner Angaben. Ich stimme der Speicherung und Verarbeitung meiner Daten im Rahmen der Behandlung (DSGVO) zu.").FontSize(8.5f).FontColor(colorTextMuted);
							sigCol.Item().PaddingTop(15).Row(r =>
							{
								r.RelativeItem().PaddingRight(20).Column(inner =>
								{
									inner.Item().Height(0.5f).Background(colorTextMuted);
									inner.Item().PaddingTop(4).Text("Ort, Datum").FontSize(7.5f).FontColor(colorTextMuted);
								});
								r.RelativeItem().PaddingLeft(20).Column(inner =>
								{
									inner.Item().Height(0.5f).Background(colorTextMuted);
									inner.Item().PaddingTop(4).Text("Unterschrift des Patienten").FontSize(7.5f).FontColor(colorTextMuted);
								});
							});
						});
					});

					// The credit line is the primary layer centred in the footer, and the page
					// counter is a second layer drawn over it, right-aligned.
					page.Footer().PaddingTop(10).Layers(layers =>
					{
						// The credit text is half a point smaller than the footer size but never
						// below 6: a footer size of 7.5 gives 7, and 6.2 gives 6.
						layers.PrimaryLayer().AlignCenter().Text("Generiert durch SolreTo Praxismanagement").FontSize(Math.Max(6f, typo.FooterSize - 0.5f)).FontColor(Colors.Grey.Lighten1).FontFamily(typo.FooterFont);
						layers.Layer().AlignRight().Text(x =>
						{
							x.Span("Seite ").FontSize(typo.FooterSize).FontColor(typo.FooterColor).FontFamily(typo.FooterFont);
							// CurrentPageNumber and TotalPages are filled in by QuestPDF during
							// layout, giving "Seite n von m" on every page.
							x.CurrentPageNumber().FontSize(typo.FooterSize).FontColor(typo.FooterColor).FontFamily(typo.FooterFont);
							x.Span(" von ").FontSize(typo.FooterSize).FontColor(typo.FooterColor).FontFamily(typo.FooterFont);
							x.TotalPages().FontSize(typo.FooterSize).FontColor(typo.FooterColor).FontFamily(typo.FooterFont);
						});
					});
				});
			});
			// The finished document is handed to GeneratePdfSafe inside the background task, so
			// awaiting this method also waits for the file write at targetPath.
			QuestPdfMarkdownHelper.GeneratePdfSafe(doc, targetPath);
		});
	}
}
