// IFT-1R (15) printout template, which the add-in's login listener copies into login storage.
Informacja IFT-1R (15)
