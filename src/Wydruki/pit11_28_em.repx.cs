// PIT-11 (28) template text; the add-in's settings use it as the default PIT 28 template path.
Informacja PIT-11 (28)
