/*
 * Nests results as a hierarchy: each patient holds its studies, each study its series, each series
 * its instances.
 */
using System.Collections.Generic;

namespace PACS.Connector;

public record PatientResultTree(IReadOnlyList<PatientNode> Patients);

public record PatientNode(Patient Patient, IReadOnlyList<StudyNode> Studies);

public record StudyNode(Study Study, IReadOnlyList<SeriesNode> Series);

public record SeriesNode(Series Series, IReadOnlyList<Instance> Instances);
