// PIT-11 (26) template text, copied into login storage when the add-in's listener runs.
Informacja PIT-11 (26)
