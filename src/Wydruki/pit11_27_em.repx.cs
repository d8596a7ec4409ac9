// PIT-11 (27) template text, copied into login storage when the add-in's listener runs.
Informacja PIT-11 (27)
