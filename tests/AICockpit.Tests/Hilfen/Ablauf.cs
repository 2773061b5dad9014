// Die Sprache der Oberfläche ist ein gemeinsamer Zustand: die Tests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
